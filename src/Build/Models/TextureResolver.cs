using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace LorviNex.Build.Models;

/// <summary>
/// Finds and loads the textures a model refers to, wherever they ended up.
///
/// A texture reference in a model says little about where the file is kept.
/// It may be in the same folder, in a textures/ folder next to it, or in the
/// folder above. It may also have been saved under another extension.
///
/// So every texture load goes through here. The caches hand the same
/// instance to every material that uses the same file.
/// </summary>
internal static class TextureResolver
{
    // Size cap for decoded textures (0 = none).
    internal static int MaxSize;

    // While set, every loaded texture is recorded here together with its source bytes.
    internal static Dictionary<Texture2D, Source> Capture;

    internal const int PlayMaxSize = 2048;

    private const int CacheVersion = 1;
    private const int CacheMagic = 1413893456;
    private const long CacheLimit = 3221225472L;

    private static int _library;
    private static Dictionary<string, string> _index;
    private static int _fromDisk;
    private static int _decoded;
    private static int _packed;
    private static int _shared;
    private static bool _diskWarned;
    private static bool _trimmed;
    private static byte[] _io;

    // Image formats Unity can decode without third-party codecs.
    internal static readonly string[] ImageExtensions =
    {
        ".png", ".jpg", ".jpeg", ".tga",
    };

    private static readonly string[] TextureFolders =
    {
        "textures", "texture", "tex", "maps", "images", "materials",
    };

    // Extra texture directories given by the caller.
    private static readonly List<string> Roots = new();

    // Name of the model being read – it decides which subfolder of textures/
    // belongs to it in a multi-model mod.
    private static string _modelName = "";

    // Textures actually taken from disk and used by the model.
    internal static readonly List<string> Used = new();

    // Per-directory file listings, so the common folder is walked once.
    private static readonly Dictionary<string, List<string>> Listing = new(StringComparer.OrdinalIgnoreCase);

    internal static bool IsImage(string file)
    {
        return ImageExtensions.Contains(Path.GetExtension(file ?? "").ToLowerInvariant());
    }

    internal static void Begin(string modelFile, IEnumerable<string> extraRoots)
    {
        Roots.Clear();
        Used.Clear();
        Listing.Clear();
        _modelName = Path.GetFileNameWithoutExtension(modelFile ?? "");
        if (extraRoots != null)
        {
            foreach (string root in extraRoots)
            {
                if (!string.IsNullOrEmpty(root) && Directory.Exists(root)
                    && !Roots.Contains(root, StringComparer.OrdinalIgnoreCase))
                {
                    Roots.Add(root);
                }
            }
        }
    }

    internal static void End()
    {
        Roots.Clear();
        Listing.Clear();
    }

    /// <summary>Resolve a reference found in the model to a file on disk.</summary>
    internal static string Find(string baseDir, string reference)
    {
        if (string.IsNullOrWhiteSpace(reference)) return null;

        string rel = reference.Trim().Trim('"').Replace('\\', '/');
        // A reference with an invalid escape is kept as it stands.
        try { rel = Uri.UnescapeDataString(rel); } catch { }
        if (rel.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) rel = rel.Substring(7);

        string found = null;

        // 1. Exactly where the reference says (relative to the model).
        try
        {
            if (!string.IsNullOrEmpty(baseDir) && !Path.IsPathRooted(rel)
                && File.Exists(Path.Combine(baseDir, rel)))
                found = Path.GetFullPath(Path.Combine(baseDir, rel));
            else if (Path.IsPathRooted(rel) && File.Exists(rel))
                found = rel;
        }
        catch { }

        if (found == null)
        {
            string fileName = Path.GetFileName(rel);
            found = ByName(baseDir, fileName);

            // The same stem with another extension (".tga" referenced, the
            // file a ".png").
            if (found == null)
            {
                string stem = Path.GetFileNameWithoutExtension(fileName);
                foreach (string ext in ImageExtensions)
                {
                    found = ByName(baseDir, stem + ext);
                    if (found != null) break;
                }
            }

            // And when no such name exists at all, the directories are
            // searched by the texture's base name and kind.
            if (found == null) found = ByStem(baseDir, fileName);
        }

        // Each resolved file is recorded once, compared without case.
        if (found != null && !Used.Contains(found, StringComparer.OrdinalIgnoreCase))
            Used.Add(found);
        return found;
    }

    private static string ByName(string baseDir, string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return null;

        var dirs = new List<(string dir, int depth)>();
        string start = string.IsNullOrEmpty(baseDir) ? null : baseDir;
        if (start != null)
        {
            // This model's own textures folder first, then the model folder
            // itself: in a multi-model mod several models may carry a texture
            // with the same name, and each must get its own.
            dirs.Add((Path.Combine(start, "textures", _modelName), 1));
            // The depth is how many folder levels Files walks below each directory; 0 is the
            // folder alone.
            dirs.Add((start, 0));
            foreach (string tf in TextureFolders) dirs.Add((Path.Combine(start, tf), 2));

            string up = Path.GetDirectoryName(start);
            if (!string.IsNullOrEmpty(up))
                foreach (string tf in TextureFolders) dirs.Add((Path.Combine(up, tf), 2));

            // A few levels up: models may sit in subfolders with the
            // textures at the mod root.
            dirs.Add((start, 3));
            string parent = up;
            // At most two levels up, and stopping at drive roots, the home folder and catch-all
            // folders.
            for (int i = 0; i < 2 && IsSearchable(parent); i++, parent = Path.GetDirectoryName(parent))
                dirs.Add((parent, 3));
        }
        foreach (string root in Roots) dirs.Add((root, 4));

        foreach (var (dir, depth) in dirs)
        {
            foreach (string file in Files(dir, depth))
            {
                if (string.Equals(Path.GetFileName(file), fileName, StringComparison.OrdinalIgnoreCase))
                    return file;
            }
        }
        return null;
    }

    /// <summary>
    /// Last resort when the name is unknown: a file matches when it has the
    /// same base name and the same texture kind as the reference.
    /// </summary>
    private static string ByStem(string baseDir, string reference)
    {
        string stem = TextureMatcher.StemOf(reference);
        // A stem shorter than three characters would match too many unrelated files.
        if (stem.Length < 3) return null; // too short to identify a file by

        TextureMatcher.Kind kind = TextureMatcher.KindOf(reference);
        bool untyped = kind == TextureMatcher.Kind.Other;

        foreach (var (dir, depth) in SearchDirs(baseDir))
        {
            foreach (string file in Files(dir, depth))
            {
                if (TextureMatcher.StemOf(file) != stem) continue;

                TextureMatcher.Kind kFile = TextureMatcher.KindOf(file);
                // A reference without a clear kind only matches files without a clear kind, so a
                // plain colour reference never picks up, say, a normal map.
                if (untyped
                    ? kFile == TextureMatcher.Kind.Other
                    : kFile == kind)
                    return file;
            }
        }
        return null;
    }

    /// <summary>
    /// The folders searched for textures: this model's textures/ subfolder
    /// first, then the model folder, then the folders above it.
    /// </summary>
    private static List<(string dir, int depth)> SearchDirs(string baseDir)
    {
        var dirs = new List<(string dir, int depth)>();
        if (!string.IsNullOrEmpty(baseDir))
        {
            dirs.Add((Path.Combine(baseDir, "textures", _modelName), 1));
            dirs.Add((baseDir, 3));
            string parent = Path.GetDirectoryName(baseDir);
            for (int i = 0; i < 2 && IsSearchable(parent); i++, parent = Path.GetDirectoryName(parent))
                dirs.Add((parent, 3));
        }
        foreach (string root in Roots) dirs.Add((root, 4));
        return dirs;
    }

    /// <summary>
    /// A folder the fallback may walk through – never the user's whole home.
    /// </summary>
    internal static bool IsSearchable(string dir)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;

        string full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Three characters or fewer after trimming is a drive root such as "C:".
        if (full.Length <= 3) return false; // a drive root

        // The user's home and the usual catch-all folders are far too big
        // to search; the fallback is for mods' own folders.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string leaf = Path.GetFileName(full).ToLowerInvariant();
        return !string.Equals(full, home, StringComparison.OrdinalIgnoreCase)
            && leaf is not "downloads" and not "desktop" and not "documents" and not "dokumente";
    }

    internal static List<string> Files(string dir, int depth)
    {
        // Cached per folder and depth, so the same folder walked at two depths is listed twice.
        string key = dir + "|" + depth;
        if (Listing.TryGetValue(key, out var cached)) return cached;

        var result = new List<string>();
        try
        {
            // A folder that cannot be read is cached as an empty listing and not tried again in
            // this model.
            if (Directory.Exists(dir)) Collect(dir, depth, result);
        }
        catch { }

        Listing[key] = result;
        return result;
    }

    private static void Collect(string dir, int depth, List<string> into)
    {
        foreach (string file in Directory.GetFiles(dir))
        {
            if (IsImage(file))
            {
                into.Add(file);
                // The walk stops at 2000 images overall, so a huge folder cannot stall a load;
                // files past that limit are never found.
                if (into.Count >= 2000) return; // enough to identify textures
            }
        }
        if (depth <= 0) return;
        foreach (string sub in Directory.GetDirectories(dir))
        {
            string leaf = Path.GetFileName(sub);
            // Hidden folders and folders named Library are skipped.
            if (leaf.StartsWith(".") || string.Equals(leaf, "Library", StringComparison.OrdinalIgnoreCase))
                continue;
            Collect(sub, depth - 1, into);
            if (into.Count >= 2000) return;
        }
    }

    /// <summary>
    /// Decoded textures, keyed by file, size cap and linearity – so two
    /// references that resolve to the same file get the same instance.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Cache = new(StringComparer.OrdinalIgnoreCase);

    // Library mode: textures by source (file, size, date, part) and by content hash.
    private static readonly Dictionary<string, Texture2D> SourceCache = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Texture2D> ContentCache = new(StringComparer.Ordinal);

    internal static Texture2D Load(string path, bool linear, List<string> warnings)
    {
        if (string.IsNullOrEmpty(path)) return null;

        // Capture mode: every texture is decoded fresh and its source bytes
        // are kept with it; the caches are bypassed.
        if (Capture != null)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                var cap = FromBytes(bytes, Path.GetExtension(path), Path.GetFileNameWithoutExtension(path),
                    linear, warnings);
                if (cap != null)
                    Capture[cap] = new Source
                    {
                        Buffer = bytes, Offset = 0, Length = bytes.Length,
                        Ext = Path.GetExtension(path).ToLowerInvariant()
                    };
                return cap;
            }
            catch (Exception e)
            {
                warnings?.Add("Bild '" + Path.GetFileName(path) + "': " + e.Message);
                return null;
            }
        }

        /*
         * While a library is open, the path is only a first step: the
         * texture is looked up by its own content, so identical images
         * share one texture, and a known file is found in the index
         * without its bytes being re-read.
         */
        if (_library > 0)
        {
            string source = SourceKey(path, "");
            if (source != null)
            {
                try
                {
                    return LibraryLoad(source,
                        () =>
                        {
                            byte[] b = File.ReadAllBytes(path);
                            return (b, 0, b.Length);
                        },
                        Path.GetExtension(path), Path.GetFileNameWithoutExtension(path),
                        linear, warnings);
                }
                catch (Exception e)
                {
                    warnings?.Add("Bild '" + Path.GetFileName(path) + "': " + e.Message);
                    return null;
                }
            }
        }

        // The key holds the linearity and the cap, so a texture decoded under one cap is not
        // returned for another.
        string key = path + (linear ? "|lin" : "") + (MaxSize > 0 ? "|s" + MaxSize : "");
        if (Cache.TryGetValue(key, out var cached) && cached != null) return cached;

        Texture2D tex = null;
        try { tex = FromBytes(File.ReadAllBytes(path), Path.GetExtension(path), Path.GetFileNameWithoutExtension(path), linear, warnings); }
        catch (Exception e) { warnings?.Add("Bild '" + Path.GetFileName(path) + "': " + e.Message); }

        if (tex != null) Cache[key] = tex;
        return tex;
    }

    /// <summary>
    /// One image to a texture: decoded (TGA by extension or by header) and
    /// shrunk to the size cap. <paramref name="ext"/> is the file's extension
    /// (".png"); data without a known extension is checked for a TGA header.
    /// </summary>
    internal static Texture2D FromBytes(byte[] bytes, string ext, string name, bool linear, List<string> warnings)
    {
        ext = (ext ?? "").ToLowerInvariant();
        Texture2D tex;
        // TGA is chosen by its extension, or by header for any extension other than PNG and JPEG.
        if (ext == ".tga" || ext != ".png" && ext != ".jpg" && ext != ".jpeg" && LooksLikeTga(bytes))
        {
            tex = Tga.Decode(bytes, linear, out string tgaError);
            if (tex == null)
            {
                warnings?.Add("TGA '" + name + "': " + tgaError);
                return null;
            }
        }
        else
        {
            // The 2×2 size is replaced by LoadImage with the image's real size.
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            if (!ImageConversion.LoadImage(tex, bytes))
            {
                UnityEngine.Object.Destroy(tex);
                warnings?.Add("Bild '" + name + "' nicht lesbar – nur PNG, JPG und TGA.");
                return null;
            }
        }

        // Only images whose longer side exceeds the cap are shrunk; a cap of 0 leaves every size.
        if (MaxSize > 0 && Mathf.Max(tex.width, tex.height) > MaxSize) tex = Shrink(tex, MaxSize, linear);

        tex.name = name;
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.anisoLevel = 4;
        return tex;
    }

    /// <summary>
    /// Scaled down to the size cap on the GPU, with a mip chain.
    /// </summary>
    /// <remarks>
    /// Both sides are scaled by the factor of the longer side and rounded to
    /// multiples of four. Linear data is blitted through a linear-typed
    /// target, so its values are not treated as sRGB colours.
    /// </remarks>
    private static Texture2D Shrink(Texture2D full, int max, bool linear)
    {
        // Example: a 3000×1000 image with cap 2048 gives ratio 0.6827, so 2048×684 after rounding
        // each side to a multiple of four.
        float ratio = (float)max / Mathf.Max(full.width, full.height);
        int tw = Mathf.Max(4, Mathf.RoundToInt(full.width * ratio / 4f) * 4);
        int th = Mathf.Max(4, Mathf.RoundToInt(full.height * ratio / 4f) * 4);

        var rt = RenderTexture.GetTemporary(tw, th, 0, RenderTextureFormat.ARGB32,
            linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
        Graphics.Blit(full, rt);
        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        var next = new Texture2D(tw, th, TextureFormat.RGBA32, true, linear);
        next.ReadPixels(new Rect(0, 0, tw, th), 0, 0);
        next.Apply(true);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        UnityEngine.Object.Destroy(full);
        return next;
    }

    internal static void ClearCache()
    {
        Cache.Clear();
        SourceCache.Clear();
        ContentCache.Clear();
    }

    private static bool LooksLikeTga(byte[] b)
    {
        // Checks the image-type byte (uncompressed or RLE, colour or grey) and the bits-per-pixel
        // byte; the data must be longer than the 18-byte header.
        return b != null && b.Length > 18 && (b[2] == 2 || b[2] == 10 || b[2] == 3 || b[2] == 11)
            && (b[16] == 24 || b[16] == 32 || b[16] == 8);
    }

    /// <summary>
    /// In play mode the library always uses the fixed play cap, whatever MaxSize says.
    /// </summary>
    internal static int LibraryLimit => MapNeeds.PlayMode ? PlayMaxSize : MaxSize;

    /// <summary>Whether a texture capped at <paramref name="have"/> serves a cap of <paramref name="want"/>.</summary>
    internal static bool Fits(int have, int want)
    {
        // A cap of 0 means full size, which serves any wish; otherwise the texture must be capped
        // at least as large as wanted, and a wish for full size is served only by an uncapped one.
        return have <= 0 || want > 0 && have >= want;
    }

    /// <summary>Opens a library pass: textures are shared by content and cached on disk until disposed.</summary>
    internal static IDisposable Library()
    {
        return new LibraryScope(LibraryLimit);
    }

    /// <summary>
    /// An image held in memory (a ZIP entry or a bundle's asset):
    /// <paramref name="length"/> bytes at <paramref name="offset"/> in
    /// <paramref name="buffer"/>, which belong to <paramref name="part"/> of
    /// the file <paramref name="source"/>.
    /// </summary>
    internal static Texture2D Image(string source, string part, byte[] buffer, int offset, int length,
        string ext, string name, bool linear, List<string> warnings)
    {
        if (Capture != null)
        {
            if (buffer == null) return null;
            var cap = FromBytes(Slice(buffer, offset, length), ext, name, linear, warnings);
            if (cap != null)
                Capture[cap] = new Source
                {
                    Buffer = buffer, Offset = offset, Length = length,
                    Ext = (ext ?? "").ToLowerInvariant()
                };
            return cap;
        }

        // The part string folds in offset and length, so two images at different places in one
        // buffer of the same file never share a source key.
        string key = _library > 0 && buffer != null ? SourceKey(source, part + "@" + offset + "+" + length) : null;
        // Outside a library pass, or without a buffer, the image is decoded directly and never
        // cached.
        if (key == null) return FromBytes(Slice(buffer, offset, length), ext, name, linear, warnings);
        return LibraryLoad(key, () => (buffer, offset, length), ext, name, linear, warnings);
    }

    private static byte[] Slice(byte[] buffer, int offset, int length)
    {
        // The whole buffer is handed over as it is; any other range is copied into a new array of
        // exactly length bytes.
        if (buffer != null && offset == 0 && length == buffer.Length) return buffer;
        byte[] slice = new byte[length];
        Buffer.BlockCopy(buffer, offset, slice, 0, length);
        return slice;
    }

    /// <summary>Identifies a file's version by path, size and write time (null if it does not exist).</summary>
    internal static string SourceKey(string file, string part)
    {
        if (string.IsNullOrEmpty(file)) return null;
        try
        {
            var info = new FileInfo(file);
            return info.Exists
                ? info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks + "|" + part
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static Texture2D LibraryLoad(string source, Func<(byte[] buffer, int offset, int length)> read,
        string ext, string name, bool linear, List<string> warnings)
    {
        string variant = (linear ? "n" : "c") + MaxSize.ToString(CultureInfo.InvariantCulture);
        string sourceKey = source + "|" + variant;
        if (SourceCache.TryGetValue(sourceKey, out var tex) && tex != null)
        {
            _shared++;
            return tex;
        }

        (byte[] buffer, int offset, int length) data = (null, 0, 0);
        // A known source (same path, size, write time and part) is found in the index without
        // reading its bytes; only an unknown source is read and hashed here, and its hash is
        // appended to the index.
        string sha = IndexGet(source);
        if (sha == null)
        {
            data = read();
            if (data.buffer == null) return null;
            sha = Sha1(data.buffer, data.offset, data.length);
            IndexPut(source, sha);
        }

        string contentKey = sha + "_" + variant;
        if (ContentCache.TryGetValue(contentKey, out tex) && tex != null)
        {
            _shared++;
            SourceCache[sourceKey] = tex;
            return tex;
        }

        using (BuildClock.Step("Textur-Cache lesen"))
            tex = ReadCache(contentKey, linear);

        if (tex != null)
        {
            _fromDisk++;
        }
        else
        {
            // The bytes may already have been read above for hashing; they are read only once per
            // call.
            if (data.buffer == null)
            {
                data = read();
                if (data.buffer == null) return null;
            }
            using (BuildClock.Step("Texturen dekodieren"))
                tex = FromBytes(Slice(data.buffer, data.offset, data.length), ext, name, linear, warnings);
            if (tex == null) return null;
            _decoded++;
            // Only freshly decoded textures are packed and written to disk; a texture read from
            // the disk cache is already compressed.
            tex = Pack(tex, linear, contentKey);
        }

        tex.name = name;
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.anisoLevel = 4;
        ContentCache[contentKey] = tex;
        SourceCache[sourceKey] = tex;
        // Pumped once for every texture that was not simply shared from memory, so long library
        // passes keep the connection alive.
        NetKeepAlive.Pump(false);
        return tex;
    }

    /// <summary>Ends a library pass; returns a summary line, or null when no texture went through it.</summary>
    internal static string EndPass()
    {
        SourceCache.Clear();
        ContentCache.Clear();
        // The memory caches are cleared in any case; counters are reset only when a summary is
        // returned.
        if (_fromDisk + _decoded + _shared == 0) return null;

        string summary = string.Format(
            "Texturen: {0} aus dem Plattencache, {1} dekodiert ({2} komprimiert abgelegt), {3}× mehrfach benutzt",
            _fromDisk, _decoded, _packed, _shared);
        _fromDisk = _decoded = _packed = _shared = 0;
        return summary;
    }

    private static string Sha1(byte[] buf, int off, int len)
    {
        using (SHA1 sha = SHA1.Create())
        {
            byte[] hash = sha.ComputeHash(buf, off, len);
            var sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }

    private static string CacheDir => Path.Combine(DataPaths.Cache, "tex");

    /// <summary>
    /// One shared 1 MiB buffer for reading and writing cache files, created on first use.
    /// </summary>
    private static byte[] Io => _io ?? (_io = new byte[1 << 20]);

    private static string IndexGet(string source)
    {
        if (_index == null)
        {
            _index = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                string file = Path.Combine(CacheDir, "index.txt");
                if (File.Exists(file))
                {
                    foreach (string line in File.ReadLines(file))
                    {
                        int tab = line.LastIndexOf('\t');
                        // A valid line ends with a tab and a 40-character SHA-1 hex string; the
                        // last tab is taken so the source key itself may contain tabs, and
                        // malformed lines are skipped.
                        if (tab > 0 && line.Length - tab - 1 == 40)
                            _index[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                }
            }
            catch (Exception e)
            {
                DiskWarn("Index", e);
            }
        }
        // When loading the index failed, the dictionary stays empty and every source counts as
        // unknown.
        return _index.TryGetValue(source, out string sha) ? sha : null;
    }

    private static void IndexPut(string source, string sha)
    {
        _index[source] = sha;
        try
        {
            Directory.CreateDirectory(CacheDir);
            // Entries are only appended; a later line for the same source overrides an earlier one
            // when the file is read back.
            File.AppendAllText(Path.Combine(CacheDir, "index.txt"), source + "\t" + sha + "\n");
        }
        catch (Exception e)
        {
            DiskWarn("Index", e);
        }
    }

    /// <summary>
    /// Compresses a freshly decoded texture (DXT1 for opaque colour, DXT5
    /// otherwise) and stores it in the disk cache; the CPU copy is released.
    /// </summary>
    private static Texture2D Pack(Texture2D tex, bool linear, string key)
    {
        try
        {
            // Block compression works on 4×4 blocks, so both sides must be multiples of four;
            // Shrink rounds to multiples of four for this reason.
            if (tex.width % 4 == 0 && tex.height % 4 == 0 && SystemInfo.SupportsTextureFormat(TextureFormat.DXT5))
            {
                using (BuildClock.Step("Texturen komprimieren"))
                {
                    // Normal maps are recoded so X sits in alpha and Y in green; opaque colour
                    // drops its alpha so it can compress to DXT1; colour with alpha is compressed
                    // as it is.
                    Texture2D recoded = linear ? Recode(tex, true, linear)
                        : Opaque(tex) ? Recode(tex, false, linear)
                        : tex;
                    if (recoded != tex)
                    {
                        UnityEngine.Object.Destroy(tex);
                        tex = recoded;
                    }
                    tex.Compress(false);
                }
                // Only when compression really produced DXT1 or DXT5 is the result written, since
                // ReadCache accepts no other format.
                if (tex.format == TextureFormat.DXT1 || tex.format == TextureFormat.DXT5)
                {
                    WriteCache(key, tex, linear);
                    _packed++;
                }
            }
        }
        catch (Exception e)
        {
            DiskWarn("Komprimieren", e);
        }

        // Runs even when compression or caching failed, so the CPU copy is always released.
        try { tex.Apply(false, true); } catch { }
        return tex;
    }

    /// <summary>Byte offsets of the channels in one pixel; returns the pixel size, 0 for unsupported formats.</summary>
    internal static int PixelLayout(TextureFormat f, out int r, out int g, out int b, out int a)
    {
        switch (f)
        {
            case TextureFormat.RGBA32:
                r = 0; g = 1; b = 2; a = 3;
                return 4;
            case TextureFormat.ARGB32:
                r = 1; g = 2; b = 3; a = 0;
                return 4;
            case TextureFormat.BGRA32:
                r = 2; g = 1; b = 0; a = 3;
                return 4;
            case TextureFormat.RGB24:
                r = 0; g = 1; b = 2; a = -1;
                return 3;
            default:
                r = g = b = a = 0;
                return 0;
        }
    }

    private static int AlphaOffset(TextureFormat f)
    {
        // Only four-byte formats have an alpha channel here; RGB24 and unknown formats give -1.
        return PixelLayout(f, out _, out _, out _, out int a) != 4 ? -1 : a;
    }

    private static unsafe bool Opaque(Texture2D tex)
    {
        int alpha = AlphaOffset(tex.format);
        // Without an alpha channel the texture is treated as not opaque, and Pack leaves it as it
        // is.
        if (alpha < 0) return false;

        NativeArray<byte> data = tex.GetPixelData<byte>(0);
        byte* p = (byte*)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(data);
        for (int i = alpha, n = data.Length; i < n; i += 4)
        {
            if (p[i] != 255) return false;
        }
        return true;
    }

    /// <summary>
    /// Copies a texture into the layout it is compressed from: normal maps
    /// with X in alpha and Y in green (RGBA32), opaque colour without
    /// alpha (RGB24).
    /// </summary>
    private static unsafe Texture2D Recode(Texture2D src, bool normal, bool linear)
    {
        int stride = PixelLayout(src.format, out int r, out int g, out int b, out _);
        if (stride == 0) return src;
        // Colour that is already RGB24 needs no copy.
        if (!normal && stride == 3) return src;

        int outStride = normal ? 4 : 3;
        var dst = new Texture2D(src.width, src.height, normal ? TextureFormat.RGBA32 : TextureFormat.RGB24,
            src.mipmapCount, linear);
        for (int mip = 0; mip < src.mipmapCount; mip++)
        {
            NativeArray<byte> from = src.GetPixelData<byte>(mip);
            NativeArray<byte> to = dst.GetPixelData<byte>(mip);
            int pixels = from.Length / stride;
            // Guards against mip sizes that differ between source and target; the source is then
            // returned unchanged.
            if (to.Length != pixels * outStride)
            {
                UnityEngine.Object.Destroy(dst);
                return src;
            }

            byte* s = (byte*)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(from);
            byte* d = (byte*)NativeArrayUnsafeUtility.GetUnsafePtr(to);
            if (normal)
            {
                for (int i = 0; i < pixels; i++, s += stride, d += 4)
                {
                    // Red and blue are set to constants; only green (Y) and alpha (X) carry the
                    // normal.
                    d[0] = 255;
                    d[1] = s[g];
                    d[2] = 0;
                    d[3] = s[r];
                }
            }
            else
            {
                for (int i = 0; i < pixels; i++, s += stride, d += 3)
                {
                    d[0] = s[r];
                    d[1] = s[g];
                    d[2] = s[b];
                }
            }
        }
        return dst;
    }

    private static void WriteCache(string key, Texture2D tex, bool linear)
    {
        string dir = CacheDir;
        string path = Path.Combine(dir, key + ".bin");
        // The process id in the temporary name keeps two running instances from writing to the
        // same temporary file; the final file appears only through the move.
        string tmp = path + "." + Process.GetCurrentProcess().Id + ".tmp";
        try
        {
            NativeArray<byte> raw = tex.GetRawTextureData<byte>();
            Directory.CreateDirectory(dir);
            // The cache is trimmed at most once per process, on the first write.
            if (!_trimmed)
            {
                _trimmed = true;
                Trim(dir);
            }

            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(CacheMagic);
                writer.Write(CacheVersion);
                writer.Write(tex.width);
                writer.Write(tex.height);
                writer.Write((int)tex.format);
                writer.Write(tex.mipmapCount);
                writer.Write(linear ? 1 : 0);
                writer.Write(raw.Length);

                byte[] io = Io;
                // The raw data is copied out through the shared 1 MiB buffer in chunks, so no
                // second managed copy of a whole texture is made.
                for (int done = 0; done < raw.Length; done += io.Length)
                {
                    int n = Math.Min(io.Length, raw.Length - done);
                    NativeArray<byte>.Copy(raw, done, io, 0, n);
                    writer.Write(io, 0, n);
                }
            }

            // File.Move does not overwrite an existing target, so an older entry under the same
            // key is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
        catch (Exception e)
        {
            DiskWarn("Schreiben", e);
            try
            {
                if (File.Exists(tmp)) File.Delete(tmp);
            }
            catch { }
        }
    }

    private static Texture2D ReadCache(string key, bool linear)
    {
        string path = Path.Combine(CacheDir, key + ".bin");
        Texture2D tex = null;
        try
        {
            if (!File.Exists(path)) return null;

            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            using (var reader = new BinaryReader(stream))
            {
                // The 32 bytes are the eight Int32 header fields written by WriteCache; a shorter
                // file cannot hold a header.
                if (stream.Length < 32 || reader.ReadInt32() != CacheMagic || reader.ReadInt32() != CacheVersion)
                    return null;

                int width = reader.ReadInt32();
                int height = reader.ReadInt32();
                int format = reader.ReadInt32();
                int mips = reader.ReadInt32();
                bool isLinear = reader.ReadInt32() != 0;
                int length = reader.ReadInt32();
                // The remaining stream length must equal the stored payload length exactly, so a
                // truncated or padded file is rejected instead of half-loaded.
                if (width <= 0 || height <= 0 || mips <= 0 || isLinear != linear || length <= 0
                    || stream.Length - stream.Position != length)
                    return null;
                // Only the two block-compressed formats written by Pack are accepted back.
                if (format != (int)TextureFormat.DXT1 && format != (int)TextureFormat.DXT5) return null;

                tex = new Texture2D(width, height, (TextureFormat)format, mips, linear);
                NativeArray<byte> raw = tex.GetRawTextureData<byte>();
                // Unity's own size for these dimensions, format and mip count must match the
                // stored length, otherwise the data belongs to a different layout.
                if (raw.Length != length)
                {
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }

                byte[] io = Io;
                int done = 0;
                while (done < length)
                {
                    int n = reader.Read(io, 0, Math.Min(io.Length, length - done));
                    if (n <= 0)
                    {
                        UnityEngine.Object.Destroy(tex);
                        return null;
                    }
                    NativeArray<byte>.Copy(io, 0, raw, done, n);
                    done += n;
                }
                // The CPU copy is released, as in Pack, because the cached texture is never edited
                // again.
                tex.Apply(false, true);
            }

            // Marks the entry as recently used for trimming.
            try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); } catch { }
            return tex;
        }
        catch (Exception e)
        {
            if (tex != null) UnityEngine.Object.Destroy(tex);
            DiskWarn("Lesen", e);
            return null;
        }
    }

    /// <summary>
    /// Once the cache outgrows its limit, the least recently used entries are
    /// deleted until it is down to three quarters of it.
    /// </summary>
    private static void Trim(string dir)
    {
        try
        {
            FileInfo[] files = new DirectoryInfo(dir).GetFiles("*.bin");
            long total = files.Sum(f => f.Length);
            if (total <= CacheLimit) return;

            int removed = 0;
            // Oldest write time first; ReadCache touches the write time, so this is least recently
            // used.
            foreach (FileInfo file in files.OrderBy(f => f.LastWriteTimeUtc))
            {
                // Deletion stops at three quarters of the limit; with the 3 GiB limit that is 2.25
                // GiB, so a trim is not needed again right after the next write.
                if (total <= CacheLimit / 4 * 3) break;
                total -= file.Length;
                file.Delete();
                removed++;
            }
            Plugin.Log.LogInfo(string.Format("[Forge] Textur-Cache aufgeräumt: {0} alte Einträge gelöscht.", removed));
        }
        catch (Exception e)
        {
            DiskWarn("Aufräumen", e);
        }
    }

    private static void DiskWarn(string what, Exception e)
    {
        // Only the first disk problem is logged per process; loading goes on without the cache.
        if (_diskWarned) return;
        _diskWarned = true;
        Plugin.Log.LogWarning("[Forge] Textur-Cache (" + what + "): " + e.Message + " – es geht ohne Cache weiter.");
    }

    internal sealed class Source
    {
        internal byte[] Buffer;
        internal int Offset;
        internal int Length;
        internal string Ext;
    }

    private sealed class LibraryScope : IDisposable
    {
        private readonly int _before;
        private bool _done;

        internal LibraryScope(int limit)
        {
            // The previous cap is restored on Dispose; the counter lets library passes nest, and a
            // second Dispose does nothing.
            _before = MaxSize;
            MaxSize = limit;
            _library++;
        }

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            _library--;
            MaxSize = _before;
        }
    }
}
