using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Format;
using LorviNex.Net;

namespace LorviNex.Online;

/// <summary>
/// The map directories known to the mod, indexed by <c>cid</c>.
///
/// A joining player plays the exact <c>cid</c> the host stored – for that a local copy
/// must be found by its content address, not by a directory name. The index scans the
/// map root, its <c>_exp</c> archive, the <c>_net</c> download folder and the editor's
/// save folder itself. A lookup tries the index first, then the download folders named
/// after the cid, and only then scans, with the host hint from the room first.
///
/// <para>
/// <b>The root is not fixed.</b> If the player names an existing folder that is not
/// itself a map, that folder is the root; otherwise the game's <c>DataPaths.Maps</c>.
/// Downloads live in its <c>_net</c> subfolder.
/// </para>
/// </summary>
internal static class MapStore
{
    /// <summary>The download folder next to user-authored maps under the configured root.</summary>
    internal const string NetDir = "_net";

    /// <summary>How long a miss is remembered before the next scan.</summary>
    private const double MissRetrySeconds = 2d;

    /// <summary>File under <c>_net</c> that keeps the digest index.</summary>
    private const string FileIndexName = ".files.idx";

    // ------------------------------------------------------------------
    // Configurable root
    // ------------------------------------------------------------------

    /// <summary>
    /// The folder the game searches for maps – the configured folder if the player named
    /// one that exists and is not itself a map (in that case it is a parent folder of the
    /// project directories), otherwise <c>DataPaths.Maps</c>.
    /// </summary>
    internal static string MapsRoot
    {
        get
        {
            string? sel = Plugin.MapFile?.Value;
            // A folder that contains map.json is a single map, not a root; it is still listed as a
            // candidate by Candidates.
            if (!string.IsNullOrWhiteSpace(sel)
                && Directory.Exists(sel)
                && !File.Exists(Path.Combine(sel, "map.json"))) return Full(sel);
            return Full(DataPaths.Maps);
        }
    }

    internal static string NetRoot => Path.Combine(MapsRoot, NetDir);

    // ------------------------------------------------------------------
    // Index
    // ------------------------------------------------------------------

    private static readonly object Gate = new();

    /// cid → directory (first hit wins, which is why the hint comes first).
    private static readonly Dictionary<string, string> ByCid = new(StringComparer.Ordinal);

    /// Reverse map so a directory that changed its <c>cid</c> evicts its stale entry.
    private static readonly Dictionary<string, string> ByDir = new(StringComparer.OrdinalIgnoreCase);

    /// Misses seen recently, so a multiplayer vote does not rescan per frame. Stored as
    /// the <see cref="Stopwatch"/> stamp at which the miss was seen.
    private static readonly Dictionary<string, long> MissedAt = new(StringComparer.Ordinal);

    /// Cids reported as missing; each of them is logged once in normal logging.
    private static readonly HashSet<string> Reported = new(StringComparer.Ordinal);

    /// <summary>True if a directory with exactly this cid is present.</summary>
    internal static bool Has(string cid) => DirFor(cid) != null;

    private sealed class FileHash
    {
        internal long Size;
        internal long Ticks;
        internal string Sha = "";
    }

    /// <summary>
    /// Directory of the map with that <c>cid</c>, or <c>null</c>.
    ///
    /// <para>
    /// <b>The index is a shortcut, not the truth.</b> Every hit is checked again before
    /// being handed out. A miss is searched for: the download folders for that cid first,
    /// then a scan of the candidates with the host hint first.
    /// </para>
    /// </summary>
    internal static string? DirFor(string cid)
    {
        // Normalised so that index keys, miss entries and comparisons all use one spelling of the
        // cid.
        cid = MapIdentity.NormalizeCid(cid);
        if (cid == null) return null;

        string? known = Lookup(cid);
        // A hit is confirmed against the disk first, since the folder may have been changed or
        // removed since indexing.
        if (known != null && Confirm(known, cid)) return known;
        foreach (string d in NetDirsFor(cid))
            if (Confirm(d, cid)) return Lookup(cid) ?? d;

        bool recent;
        // A miss less than 2 seconds old returns at once, without touching the disk.
        lock (Gate) recent = MissedAt.TryGetValue(cid, out long at)
                             && Stopwatch.GetTimestamp() - at < MissRetrySeconds * Stopwatch.Frequency;
        // Only misses are throttled; a cid that was found is looked up again in full every time.
        if (recent) return null;

        Stopwatch sw = Stopwatch.StartNew();
        int examined = Scan(HintFor(cid), cid, out int hashed);
        string? found = Lookup(cid);                    // found → done quietly
        if (found != null) return found;

        bool first;
        lock (Gate)
        {
            MissedAt[cid] = Stopwatch.GetTimestamp();
            // Reported.Add is true only the first time, so each missing cid reaches the info log
            // once and is traced afterwards.
            first = Reported.Add(cid);
        }

        // cid[..12] is safe only because NormalizeCid is taken to return at least 12 characters.
        string msg = "[Forge/Online] Karte mit cid " + cid[..12] + "… liegt nicht vor ("
                     + examined + " Ordner durchsucht, " + hashed + " neu gehasht, "
                     + sw.ElapsedMilliseconds + " ms).";
        if (first) Plugin.Log.LogInfo(msg); else Plugin.Trace(msg);
        return null;
    }

    private static bool _fileIndexLoaded;
    private static bool _fileIndexDirty;

    private static readonly object FileGate = new();
    private static readonly Dictionary<string, FileHash> HashByPath = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, List<string>> PathsBySha = new(StringComparer.Ordinal);

    /// Package hashes whose refresh did not install them; not retried.
    private static readonly HashSet<string> RefreshGaveUp = new(StringComparer.Ordinal);
    // ------------------------------------------------------------------
    // Network folder
    // ------------------------------------------------------------------

    internal const string StagingName = ".staging";

    /// <summary>Rebuild the index now (the forge panel's button).</summary>
    internal static void Reindex(string? mapIdHint = null)
    {
        var sw = Stopwatch.StartNew();
        // Clearing misses first lets lookups that failed just before the rebuild scan again at
        // once.
        lock (Gate) MissedAt.Clear();
        int examined = Scan(mapIdHint, null, out int hashed);
        int found;
        lock (Gate) found = ByCid.Count;
        string root;
        try { root = MapsRoot; } catch (Exception e) { root = "? (" + e.Message + ")"; }
        Plugin.Log.LogInfo("[Forge/Online] Kartenindex: " + found + " Karte(n) aus " + examined
                           + " Ordner(n), " + hashed + " neu gehasht, " + sw.ElapsedMilliseconds
                           + " ms"
                           + (string.IsNullOrEmpty(mapIdHint) ? "" : " (zuerst '" + mapIdHint + "')")
                           + ", Wurzel " + root + ".");
    }

    /// <summary>Download staging folder for a package – reusable by a retry.</summary>
    internal static string StagingDir(MapRef r)
    {
        // The package hash is preferred, so a retry of the same package reuses its partial staging
        // folder; without a hex key, all such downloads share "unbekannt".
        string key = Hex12(r?.Pkg) ?? Hex12(r?.Cid) ?? "unbekannt";
        return Path.Combine(NetRoot, StagingName, key);
    }

    /// <summary>
    /// Stable folder within <c>_net</c>, named from the map id and the first 12 hex digits
    /// of its cid.
    /// </summary>
    internal static string InstallDir(MapRef r) =>
        Path.Combine(NetRoot, SafeName(r?.Id) + "@" + (Hex12(r?.Cid) ?? "000000000000"));

    /// <summary>
    /// Move a staged download into its place after checking its content address. A folder
    /// with the same content that is already there is kept, unless the host's package
    /// differs from the one installed in it.
    /// </summary>
    internal static string? Install(string stagingDir, MapRef? r, Manifest? m, out string error)
    {
        error = "";
        try
        {
            string? want = r?.Cid ?? m?.Cid;
            string? w = MapIdentity.NormalizeCid(want);
            if (w == null && !string.IsNullOrEmpty(want))
            { error = "Ungültige cid im Kartenverweis."; return null; }
            if (!File.Exists(Path.Combine(stagingDir, "map.json")))
            { error = "map.json fehlt im geladenen Paket."; return null; }

            // Clear out leftovers from an earlier aborted transfer. In a retry the
            // manifest is the truth: whatever it does not name does not belong in the map.
            if (m != null)
            {
                // The manifest paths are compared as written, case-sensitively, against the staged
                // files' paths made relative with forward slashes; a file named with different
                // case counts as unwanted and is deleted.
                var wanted = new HashSet<string>(m.Files.Select(f => f.Path), StringComparer.Ordinal);
                string src = Full(stagingDir);
                foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                {
                    // Cutting src.Length characters works because src comes from Full with no
                    // trailing separator, so what remains starts with one separator, which
                    // TrimStart removes.
                    string rel = f.Substring(src.Length).TrimStart('\\', '/').Replace('\\', '/');
                    if (!wanted.Contains(rel)) File.Delete(f);
                }
            }

            // no cid given: the content address becomes the cid
            string content = MapIdentity.ContentHash(stagingDir);
            // With neither a ref cid nor a manifest cid, any content is accepted and its own hash
            // becomes the identity; the comparison below then always passes.
            if (w == null)
            {
                w = content;
                // Writes the computed cid back into the caller's ref so InstallDir and the
                // identity file name the same cid.
                if (r != null) r.Cid = w;
                Plugin.Log.LogInfo("[Forge/Online] cid aus dem Inhalt berechnet: " + w[..12] + "…");
            }
            // Compared only after leftovers are deleted, so stray files from an aborted transfer
            // cannot change the content hash.
            if (!string.Equals(content, w, StringComparison.Ordinal))
            { error = "Inhalt passt nicht zur Karte (cid " + content[..12] + "… statt " + w[..12] + "…)."; return null; }

            var mapRef = r ?? new MapRef { Id = m?.Id ?? "karte", Cid = w };
            string target = InstallDir(mapRef);
            if (Directory.Exists(target))
            {
                string inst = "";
                // An unreadable existing folder yields "" and is treated as another map, so it is
                // deleted and replaced.
                try { inst = CidOf(target, out _) ?? ""; } catch { }
                if (inst == w)
                {
                    // Same content – but possibly another version of the file set. Only the
                    // package hash says whether the folder has to be replaced.
                    string newPkg = NormPkg(r?.Pkg);
                    // Without a manifest or a valid package hash, a folder with the same cid is
                    // kept as it is, even if its files differ outside the cid.
                    if (m != null && newPkg != null
                        && !string.Equals(InstalledPkg(target), newPkg, StringComparison.Ordinal))
                        return Replace(stagingDir, target, r, m, w, newPkg, out error);

                    // present and unchanged (a second player, another room)
                    TryDelete(stagingDir);
                    Register(target, w);
                    Touch(target, r, null, m);
                    return target;
                }
                // Folder name taken, but holds another map – remove the old one.
                Directory.Delete(target, recursive: true);
            }

            // The parent is NetRoot itself; it may not exist yet on a first download.
            Directory.CreateDirectory(Path.GetDirectoryName(target) ?? NetRoot);
            Directory.Move(stagingDir, target);
            // A non-null package marks a fresh install, so Touch records a new download time; ""
            // is stored when the ref carries no valid package hash.
            Touch(target, r, NormPkg(r?.Pkg) ?? "", m);

            // Checked again after the move because MapIdentity may cache by path; a mismatch
            // removes the new folder rather than leaving a wrong map under this name.
            if (CidOf(target, out _) != w)
            { error = "cid nach dem Verschieben verändert."; TryDelete(target); return null; }

            Register(target, w);
            if (m != null) Remember(target, m);
            Plugin.Log.LogInfo("[Forge/Online] Karte installiert: " + target + " (cid "
                               + w[..12] + "…, " + (m?.Files.Count ?? 0) + " Dateien).");
            // Runs only after the folder is registered and its digests remembered.
            NetContent.Split(target, r, m);
            return target;
        }
        catch (Exception e)
        {
            error = "Installieren fehlgeschlagen: " + e.Message;
            Plugin.Log.LogWarning("[Forge/Online] " + error);
            return null;
        }
    }

    /// <summary>
    /// Swap a changed set of files under a present <c>cid</c>.
    ///
    /// <para>
    /// The whole folder moves aside, the staged copy takes its place, and the old one is
    /// only removed once the move has worked out – so a failed swap puts everything back.
    /// </para>
    /// </summary>
    private static string? Replace(string stagingDir, string target, MapRef? r, Manifest m,
                                   string want, string pkg, out string error)
    {
        error = "";
        string parent = Path.Combine(NetRoot, StagingName);
        string retired = Path.Combine(parent, "alt-" + Guid.NewGuid().ToString("N")[..12]);

        // Retire first, then move the new copy in – the target name has to be free.
        Directory.CreateDirectory(Path.GetDirectoryName(retired) ?? NetRoot);
        // Digests are dropped before the move because the index is keyed by full path, and every
        // path under target is about to point at other bytes.
        ForgetFilesUnder(target);   // the old files vanish – their digests must not outlive them
        // Retiring into .staging keeps the old copy on the same volume, so both moves are renames
        // and not copies.
        Directory.Move(target, retired);
        try
        {
            Directory.Move(stagingDir, target);
        }
        catch
        {
            // Could not take the place – put the old content back, or the map is gone.
            try { Directory.Move(retired, target); }
            catch (Exception e)
            { Plugin.Log.LogError("[Forge/Online] Alten Kartenordner nicht zurückgelegt: " + e.Message); }
            // Rethrown so Install's handler reports the failure; the old folder is back in place
            // if the second move succeeded.
            throw;
        }
        Touch(target, r, pkg, m);

        if (CidOf(target, out _) != want)
        {
            // The move changed the content address – undo both steps.
            error = "cid nach dem Aktualisieren verändert.";
            // If the restore fails, target may be empty or missing; the registration below is then
            // corrected by the next Confirm.
            try { Directory.Delete(target, true); Directory.Move(retired, target); } catch { }
            // Re-registered under the expected cid because the restored old folder held that cid
            // before the swap.
            Register(target, want);
            return null;
        }
        // The old copy is deleted only after the new one has passed the cid check; a failed delete
        // leaves it for the one-day staging sweep in Prune.
        TryDelete(retired);
        Register(target, want);
        Remember(target, m);
        Plugin.Log.LogInfo("[Forge/Online] Karte aktualisiert (gleiche cid " + want[..12]
                           + "…, Paket " + pkg[..12] + "…): " + target
                           + " – Dateien außerhalb der cid (Platzierungs-Aufzeichnung) stammen"
                           + " jetzt aus dem Paket des Hosts.");
        NetContent.Split(target, r, m);
        return target;
    }

    /// <summary>A package hash as carried on the wire, in its canonical form, or <c>null</c>.</summary>
    internal static string? NormPkg(string? pkg)
    {
        pkg = (pkg ?? "").Trim().ToLowerInvariant();
        // Accepts only a 64-digit hex string, the length of a sha256 in hex. Upper case and
        // surrounding whitespace are normalised, so "AB..." and " ab... " compare equal later.
        return pkg.Length == 64 && pkg.All(Uri.IsHexDigit) ? pkg : null;
    }

    /// <summary>
    /// Package hash of the folder's current file set – <c>""</c> for one that never
    /// recorded a hash.
    /// </summary>
    internal static string InstalledPkg(string dir)
    {
        try
        {
            string identity = Path.Combine(dir, ".forge-online.json");
            if (!File.Exists(identity)) return "";
            JObject j = JObject.Parse(File.ReadAllText(identity));
            // Reads "installed", the package actually on disk, not "pkg", which only repeats the
            // ref that caused the last stamp.
            return NormPkg((string?)j["installed"]) ?? "";
        }
        catch { return ""; }
    }

    private static bool IsNetDir(string dir)
    {
        try
        {
            // The separator is appended so a sibling such as "_netx" does not count as being under
            // "_net".
            string net = Full(NetRoot) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(dir).StartsWith(net, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// True if the present download folder for <paramref name="cid"/> does not hold the
    /// files the host now publishes under <paramref name="pkg"/>. Packages in
    /// <see cref="RefreshGaveUp"/> are skipped so a refresh that did not help does not
    /// repeat per frame.
    /// </summary>
    internal static bool NeedsRefresh(string cid, string pkg)
    {
        pkg = NormPkg(pkg);
        if (pkg == null || string.IsNullOrEmpty(cid)) return false;
        // A package that once failed is never retried in this session; the set is never cleared.
        lock (Gate) if (RefreshGaveUp.Contains(pkg)) return false;
        string? dir = DirFor(cid);
        // Only folders under _net are compared with the host's package. A user's own map with the
        // same cid is never replaced by a download.
        if (dir == null || !IsNetDir(dir)) return false;    // an own map is never "outdated"
        return !string.Equals(InstalledPkg(dir), pkg, StringComparison.Ordinal);
    }

    /// <summary>Stop retrying for this package (the fetch it triggered did not install it).</summary>
    internal static void GiveUpRefresh(string? pkg)
    {
        pkg = NormPkg(pkg);
        if (pkg != null) lock (Gate) RefreshGaveUp.Add(pkg);
    }

    // ------------------------------------------------------------------
    // Content identity → file
    // ------------------------------------------------------------------
    //
    // Files are identified by sha256, not by name.

    /// <summary>Path of a local file with this sha256, or null.</summary>
    internal static string? FindFile(string? sha256)
    {
        sha256 = (sha256 ?? "").Trim().ToLowerInvariant();
        // Only the length is checked; a wrong string of 64 characters simply finds no entry.
        if (sha256.Length != 64) return null;
        LoadFileIndex();
        lock (FileGate)
        {
            if (!PathsBySha.TryGetValue(sha256, out List<string>? paths)) return null;
            string net = Full(NetRoot) + Path.DirectorySeparatorChar;
            string assets = net + "assets" + Path.DirectorySeparatorChar;
            string items = net + "items" + Path.DirectorySeparatorChar;
            // prefer host-distributed file sets (_net/assets, _net/items) over map outputs
            foreach (string p in paths.OrderBy(x => x.StartsWith(assets, StringComparison.OrdinalIgnoreCase)
                                                    || x.StartsWith(items, StringComparison.OrdinalIgnoreCase) ? 0
                                                    : x.StartsWith(net, StringComparison.OrdinalIgnoreCase) ? 1 : 2).ToList())
                if (StillSame(p)) return p;
                else Drop(p);                                // changed or gone since indexing
        }
        return null;
    }

    /// <summary>
    /// Local paths for the wanted digests. Known digests come from the index; for the rest,
    /// only files whose size matches a missing one are hashed, in the shared content folders
    /// (<see cref="NetContent.SharedDirs"/>) and the map candidates. The staging folder is
    /// skipped.
    /// </summary>
    internal static Dictionary<string, string> FindFiles(IReadOnlyList<ManifestFile> wanted,
        Func<bool>? cancel = null)
    {
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        if (wanted == null || wanted.Count == 0) return found;

        var mySha = new HashSet<string>(wanted.Select(f => (f.Sha256 ?? "").ToLowerInvariant()),
                                        StringComparer.Ordinal);
        foreach (var sha in mySha)
        {
            string? p = FindFile(sha);
            if (p != null) found[sha] = p;
        }
        // Equal counts mean every wanted digest was found in the index, so no directory is walked.
        if (found.Count == mySha.Count) return found;

        // Only a file whose size equals that of a missing digest is hashed. For example, if only a
        // 1,048,576-byte file is missing, every file of another size is skipped unread.
        var wantSize = new HashSet<long>(wanted.Where(f =>
            !found.ContainsKey((f.Sha256 ?? "").ToLowerInvariant())).Select(f => f.Size));

        foreach (string dir in NetContent.SharedDirs().Concat(Candidates(null)))
        {
            // Cancellation leaves the results found so far; the digests hashed up to then are
            // still saved below.
            if (cancel != null && cancel()) break;
            // skip the download staging folder under the root (never a content source)
            if (dir.IndexOf(Path.DirectorySeparatorChar + StagingName
                            + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0)
                continue;
            IndexDir(dir, wantSize, cancel);
        }

        foreach (var sha in mySha)
        {
            if (found.ContainsKey(sha)) continue;
            string? p = FindFile(sha);
            if (p != null) found[sha] = p;
        }

        // Saved even when nothing new was found; SaveFileIndex writes only if an entry changed.
        SaveFileIndex();
        return found;
    }

    /// <summary>sha256 of a file, remembered by path / size / write time.</summary>
    internal static string HashFile(string path)
    {
        LoadFileIndex();
        path = Path.GetFullPath(path);
        var fi = new FileInfo(path);
        lock (FileGate)
        {
            // A hit needs both the size and the write time to match. A file rewritten with the
            // same length but a new time stamp is hashed again.
            if (HashByPath.TryGetValue(path, out FileHash? h)
                && h.Size == fi.Length
                && h.Ticks == fi.LastWriteTimeUtc.Ticks)
                return h.Sha;
        }

        string sha = Sha256File(path);
        // The FileInfo values were read before hashing, so a write during hashing leaves an entry
        // that StillSame later rejects.
        Add(path, fi.Length, fi.LastWriteTimeUtc.Ticks, sha);
        return sha;
    }

    /// <summary>
    /// Record an already-verified downloaded file under its local path, so the same
    /// content is findable through <see cref="FindFile"/> without a rehash.
    /// </summary>
    internal static void NoteFile(string path, string sha256)
    {
        try
        {
            LoadFileIndex();
            path = Path.GetFullPath(path);
            var fi = new FileInfo(path);
            // The digest is trusted as given, since the caller has already verified the download;
            // nothing is rehashed here.
            if (fi.Exists && !string.IsNullOrEmpty(sha256))
                Add(path, fi.Length, fi.LastWriteTimeUtc.Ticks, sha256.ToLowerInvariant());
        }
        catch { }
    }

    /// <summary>Stop routing content from a folder that is about to be deleted.</summary>
    internal static void ForgetFilesUnder(string dir)
    {
        LoadFileIndex();
        DropUnder(dir);
        SaveFileIndex();
    }

    internal static string Sha256File(string path)
    {
        using SHA256 sha = SHA256.Create();
        // A 64 KiB buffer; FileShare.Read allows other readers but fails while the file is open
        // for writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    // ------------------------------------------------------------------
    // Clean-up
    // ------------------------------------------------------------------

    /// <summary>
    /// Keep at most <paramref name="keep"/> downloaded maps within the configured disk
    /// space (<see cref="OnlineConfig.CacheMB"/>), the most recently used first.
    /// </summary>
    internal static void Prune(int keep) => Prune(keep, CacheLimitBytes());

    /// <summary>
    /// Like <see cref="Prune(int)"/> with an explicit size cap in bytes (<c>0</c> =
    /// only the entry count counts). Never deletes a downloaded map that is still wanted
    /// by the active map, the open room or running downloads.
    /// </summary>
    internal static void Prune(int keep, long maxBytes)
    {
        try
        {
            string netRoot = NetRoot;
            if (!Directory.Exists(netRoot)) return;

            // Maps still in use must not be deleted.
            var locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string? act = LorviNex.Generation.RuntimeGenerator.ActiveMapDir;
                if (!string.IsNullOrEmpty(act)) locked.Add(Full(act));
            }
            catch { }
            try
            {
                RoomSnapshot? room = SessionState.Room;
                if (room?.Cid is { Length: > 0 })
                    foreach (string d in NetDirsFor(MapIdentity.NormalizeCid(room.Cid) ?? ""))
                        locked.Add(d);
            }
            catch { }
            try
            {
                foreach (DownloadJob job in MapDownloader.Jobs)
                    if (job != null && job.Ref?.Cid != null && !IsFinal(job.State))
                        locked.Add(Full(InstallDir(job.Ref)));
            }
            catch { }

            var dirs = new List<(string Dir, DateTime Stamp, long Size)>();
            // Only names containing '@' are considered, which matches the name@cid12 pattern of
            // InstallDir; staging and the index file are left alone.
            foreach (string d in Directory.GetDirectories(netRoot, "*@*"))
            {
                string mark = Path.Combine(d, ".forge-online.json");
                // The identity file's write time is the use stamp that Touch refreshes, so a
                // recently joined map sorts as new even if it was downloaded long ago.
                DateTime stamp = File.Exists(mark)
                    ? File.GetLastWriteTimeUtc(mark)
                    : Directory.GetLastWriteTimeUtc(d);
                long size = 0;
                try { size = new DirectoryInfo(d).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); } catch { }
                dirs.Add((Full(d), stamp, size));
            }
            // Newest first, so the entry count and size budget are spent on the most recently used
            // maps.
            dirs.Sort((a, b) => b.Stamp.CompareTo(a.Stamp));

            long total = 0;
            int kept = 0, removed = 0;
            long freed = 0;
            var deleted = new List<string>();
            foreach (var (dir, _, size) in dirs)
            {
                // At least one map is always kept under the size budget, even with keep at 0. A
                // single map larger than maxBytes is still deleted, unless it is locked.
                bool inLimit = kept < Math.Max(1, keep)
                               && (maxBytes <= 0 || total + size <= maxBytes);
                // Locked maps count toward kept and total, so they use up the budget of the
                // unlocked ones.
                if (locked.Contains(dir) || inLimit)
                {
                    kept++;
                    total += size;
                    continue;
                }
                // Entries are dropped from both indices only after a successful delete; a folder
                // that could not be deleted stays findable.
                if (TryDelete(dir)) { removed++; freed += size; deleted.Add(Path.GetFileName(dir)); Forget(dir); DropUnder(dir); }
            }

            // Staging leftovers over a day old (from a crashed download).
            string staging = Path.Combine(netRoot, StagingName);
            if (Directory.Exists(staging))
                foreach (string d in Directory.GetDirectories(staging))
                    if (Directory.GetLastWriteTimeUtc(d) < DateTime.UtcNow - TimeSpan.FromDays(1) && TryDelete(d))
                        removed++;

            // Shared downloaded content that is no longer needed.
            NetContent.Sweep(out long freedShared); freed += freedShared;

            // The log and index save happen only when something was removed; space freed by the
            // shared sweep alone is not reported.
            if (removed > 0)
            {
                SaveFileIndex();
                Plugin.Log.LogInfo(
                    "[Forge/Online] Aufräumen: " + removed + " alte Download(s) gelöscht, "
                    + (freed / 1024.0 / 1024.0).ToString("0.0") + " MB frei, " + kept + " behalten ("
                    + (total / 1024.0 / 1024.0).ToString("0.0") + " MB)"
                    + (deleted.Count > 0 ? ": " + string.Join(", ", deleted) + "." : "."));
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Forge/Online] Aufräumen fehlgeschlagen: " + e.Message); }
    }

    private static bool IsFinal(JobState s) =>
        s == JobState.Done || s == JobState.Failed || s == JobState.Canceled;

    private static long CacheLimitBytes()
    {
        try
        {
            int mb = OnlineConfig.CacheMB?.Value ?? 4096;
            // Megabytes are shifted by 20 into bytes, for example 4096 << 20 = 4,294,967,296. A
            // value of 0 or less disables the size cap.
            return mb <= 0 ? 0 : (long)mb << 20;       // 0 = unlimited
        }
        catch { return 4L << 30; }                      // unreadable config → default 4 GB
    }

    /// <summary>
    /// Stamp the folder as "in use now".
    ///
    /// <para>
    /// With a map reference the folder's identity file is rewritten; otherwise only its
    /// time stamp is refreshed, which the clean-up sorts by.
    /// </para>
    /// </summary>
    internal static void Touch(string dir, MapRef? r, string? installedPkg = null, Manifest? m = null)
    {
        try
        {
            string mark = Path.Combine(dir, ".forge-online.json");
            if (r != null)
            {
                // Without an explicit package, the value already recorded is kept, so a plain
                // restamp never changes which file set is marked installed.
                string inst = installedPkg ?? InstalledPkg(dir);
                string onlineId = "";
                string rev = "";
                int revNum = 0;
                string at = "";
                try
                {
                    if (File.Exists(mark))
                    {
                        var prev = JObject.Parse(File.ReadAllText(mark));
                        onlineId = (string?)prev["onlineId"] ?? "";
                        revNum = (int?)prev["onlineRev"] ?? 0;
                        // The download time is recorded once and kept by later restamps.
                        at = (string?)prev["installedAt"] ?? "";
                    }
                }
                catch { }
                if (m != null)
                {
                    // The manifest, when given, supplies the online id and revision.
                    if (!string.IsNullOrWhiteSpace(m.Id)) onlineId = m.Id.Trim();
                    if (m.Rev > 0) revNum = m.Rev;
                }
                // The download time is renewed only on a fresh install or replacement
                // (installedPkg given) or when none was recorded.
                if (installedPkg != null || at.Length == 0) at = DateTime.UtcNow.ToString("o");
                string txt = "{\"id\":" + Q(r.Id)
                             + ",\"rev\":" + r.Rev
                             + ",\"pkg\":" + Q(r.Pkg)
                             + ",\"cid\":" + Q(r.Cid)
                             + ",\"title\":" + Q(r.Title)
                             + ",\"author\":" + Q(r.Author)
                             + ",\"installed\":" + Q(inst)
                             + ",\"visibility\":" + Q(string.IsNullOrEmpty(m?.Visibility)
                                                     ? (string.IsNullOrEmpty(r.Visibility) ? "public" : r.Visibility)
                                                     : m!.Visibility)
                             + ",\"onlineId\":" + Q(onlineId)
                             + ",\"onlineRev\":" + revNum
                             + ",\"installedAt\":" + Q(at)
                             + ",\"source\":\"download\"}";
                // Writes to .tmp first, so a failed write leaves the previous identity file
                // intact; delete followed by move briefly leaves no file.
                string tmp = mark + ".tmp";
                File.WriteAllText(tmp, txt);
                if (File.Exists(mark)) File.Delete(mark);
                File.Move(tmp, mark);
            }
            else if (File.Exists(mark))
            {
                // Without a ref, only the use time changes. A folder without an identity file is
                // not stamped, and Prune then falls back to the directory time.
                File.SetLastWriteTimeUtc(mark, DateTime.UtcNow);
            }
        }
        catch (Exception e) { Plugin.Trace("[Forge/Online] Touch '" + dir + "': " + e.Message); }
    }

    /// <summary>
    /// JsonConvert.ToString produces a quoted and escaped JSON string, so titles with quotes or
    /// backslashes stay valid JSON.
    /// </summary>
    private static string Q(string? s) => JsonConvert.ToString(s ?? "");

    private static string? Hex12(string? s)
    {
        s = (s ?? "").Trim().ToLowerInvariant();
        // Null is returned for anything shorter than 12 characters or not hex in its first 12, so
        // callers fall back to another key.
        if (s.Length < 12) return null;
        for (int i = 0; i < 12; i++)
            if (!Uri.IsHexDigit(s[i])) return null;
        return s[..12];
    }

    internal static string SafeName(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return "karte";
        // Everything but letters, digits, '-' and '_' becomes '_', and outer underscores are
        // trimmed; for example "a/b c" becomes "a_b_c". Different ids can map to the same name.
        string s = new string(id.Trim().Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray()).Trim('_');
        // Capped at 48 characters; with '@' and 12 hex digits a folder name has at most 61.
        if (s.Length > 48) s = s[..48];
        return s.Length == 0 ? "karte" : s;
    }

    private static bool TryDelete(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); return true; }
        catch (Exception e)
        {
            // report, but do not throw
            Plugin.Log.LogWarning("[Forge/Online] '" + dir + "' nicht löschbar: " + e.Message);
            return false;
        }
    }

    // ------------------------------------------------------------------
    // File index internals
    // ------------------------------------------------------------------

    /// <summary>Put the digests of an installed manifest into the index right away.</summary>
    private static void Remember(string dir, Manifest m)
    {
        foreach (ManifestFile f in m.Files)
        {
            string p = Path.GetFullPath(Path.Combine(dir, f.Path.Replace('/', Path.DirectorySeparatorChar)));
            try
            {
                var fi = new FileInfo(p);
                // Only the size is checked before trusting the manifest digest; content is not
                // rehashed here.
                if (fi.Exists && fi.Length == f.Size)
                    Add(p, fi.Length, fi.LastWriteTimeUtc.Ticks, f.Sha256.ToLowerInvariant());
            }
            catch { }
        }
        SaveFileIndex();
    }

    /// <summary>Hash the files of a directory that the index does not know yet.</summary>
    private static void IndexDir(string dir, HashSet<long>? onlySizes, Func<bool>? cancel)
    {
        List<(string, FileInfo)> files;
        try { files = MapPack.Files(dir); }
        catch { return; }
        foreach (var (_, fi) in files)
        {
            if (cancel != null && cancel()) return;
            // A null set means every file of the directory is hashed.
            if (onlySizes != null && !onlySizes.Contains(fi.Length)) continue;
            try { HashFile(fi.FullName); } catch { }
        }
    }

    /// <summary>The file exists and its size and time stamp still match the indexed ones.</summary>
    private static bool StillSame(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // Reads HashByPath without taking FileGate itself; FindFile calls it while already
            // holding the lock.
            return fi.Exists && HashByPath.TryGetValue(path, out FileHash? h)
                   && h.Size == fi.Length && h.Ticks == fi.LastWriteTimeUtc.Ticks;
        }
        catch { return false; }
    }

    private static void Add(string path, long size, long ticks, string sha)
    {
        lock (FileGate)
        {
            // When a path's content changes, it is unlinked from the old digest so FindFile cannot
            // return it for stale content.
            if (HashByPath.TryGetValue(path, out FileHash? old) && old.Sha != sha)
                RemoveFromSha(path, old.Sha);
            HashByPath[path] = new FileHash { Size = size, Ticks = ticks, Sha = sha };
            if (!PathsBySha.TryGetValue(sha, out List<string>? list))
                PathsBySha[sha] = list = new List<string>(1);
            // Paths are compared ignoring case, matching the comparer of HashByPath.
            if (!list.Contains(path, StringComparer.OrdinalIgnoreCase)) list.Add(path);
            _fileIndexDirty = true;
        }
    }

    private static void Drop(string path)
    {
        lock (FileGate)
        {
            if (HashByPath.TryGetValue(path, out FileHash? h)) RemoveFromSha(path, h.Sha);
            HashByPath.Remove(path);
            _fileIndexDirty = true;
        }
    }

    private static void DropUnder(string dir)
    {
        string prefix = Full(dir) + Path.DirectorySeparatorChar;
        lock (FileGate)
        {
            // ToList is needed because Drop changes HashByPath. The lock is re-entrant, so nesting
            // Drop's lock is allowed.
            foreach (string k in HashByPath.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                Drop(k);
        }
    }

    private static void RemoveFromSha(string path, string sha)
    {
        if (PathsBySha.TryGetValue(sha, out List<string>? list))
        {
            list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            if (list.Count == 0) PathsBySha.Remove(sha);
        }
    }

    private static void LoadFileIndex()
    {
        lock (FileGate)
        {
            if (_fileIndexLoaded) return;
            // Set before reading, so an unreadable file is not retried; the index starts empty and
            // fills up as files are hashed.
            _fileIndexLoaded = true;
            try
            {
                string file = Path.Combine(NetRoot, FileIndexName);
                if (!File.Exists(file)) return;
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] p = line.Split('\t');
                    // Malformed lines are skipped one by one. The path is the last field, so a tab
                    // inside a path makes the line fail the count of 4 and be dropped.
                    if (p.Length != 4 || p[0].Length != 64
                        || !long.TryParse(p[1], out long size)
                        || !long.TryParse(p[2], out long ticks)) continue;
                    HashByPath[p[3]] = new FileHash { Size = size, Ticks = ticks, Sha = p[0] };
                    if (!PathsBySha.TryGetValue(p[0], out List<string>? list))
                        PathsBySha[p[0]] = list = new List<string>(1);
                    list.Add(p[3]);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge/Online] Datei-Index nicht lesbar, wird neu aufgebaut: " + e.Message); }
        }
    }

    private static void SaveFileIndex()
    {
        lock (FileGate)
        {
            if (!_fileIndexDirty) return;
            try
            {
                string file = Path.Combine(NetRoot, FileIndexName);
                Directory.CreateDirectory(NetRoot);
                var lines = HashByPath.Select(kv => kv.Value.Sha + "\t" + kv.Value.Size + "\t"
                                                     + kv.Value.Ticks + "\t" + kv.Key);
                // Same write-then-swap pattern as the identity file; the dirty flag is cleared
                // only after a successful move.
                File.WriteAllLines(file + ".tmp", lines);
                if (File.Exists(file)) File.Delete(file);
                File.Move(file + ".tmp", file);
                _fileIndexDirty = false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge/Online] Datei-Index nicht gespeichert: " + e.Message); }
        }
    }

    private static string? Lookup(string cid)
    {
        lock (Gate) return ByCid.TryGetValue(cid, out string? d) ? d : null;
    }

    /// <summary>True if the directory at <paramref name="dir"/> really holds this map.</summary>
    private static bool Confirm(string dir, string cid)
    {
        string? have = CidOf(dir, out _);
        // A directory that no longer holds a readable map is removed from both indices so later
        // lookups stop returning it.
        if (have == null) { Forget(dir); return false; }
        // Registered with whatever cid it really has, so a directory whose content changed is
        // re-indexed under its new cid.
        Register(dir, have);
        return have == cid;
    }

    private static string? CidOf(string dir, out bool fromCache)
    {
        fromCache = false;
        try
        {
            // A folder without map.json holds no map.
            if (!File.Exists(Path.Combine(dir, "map.json"))) return null;
            return MapIdentity.CidOf(dir, out fromCache);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Forge/Online] Kartenindex: '" + dir + "' nicht lesbar: " + e.Message);
            return null;
        }
    }

    /// <summary>Record that <paramref name="dir"/> holds <paramref name="cid"/>.</summary>
    private static void Register(string dir, string cid)
    {
        dir = Full(dir);
        lock (Gate)
        {
            // the directory changed (e.g. was overwritten by a download) – retire stale cid entry
            if (ByDir.TryGetValue(dir, out string? old) && old != cid
                && ByCid.TryGetValue(old, out string? oldDir) && SameDir(oldDir, dir))
                ByCid.Remove(old);

            ByDir[dir] = cid;

            // first valid hit wins, except that a download copy takes precedence over a
            // non-download folder with the same content
            if (!ByCid.TryGetValue(cid, out string? keep)
                || !ByDir.TryGetValue(keep, out string? keepOnDisk) || keepOnDisk != cid
                || (IsNet(dir) && !IsNet(keep)))
                ByCid[cid] = dir;

            // A successful registration clears the miss, so the next DirFor does not wait out the
            // retry window.
            MissedAt.Remove(cid);
        }
    }

    private static void Forget(string dir)
    {
        dir = Full(dir);
        lock (Gate)
        {
            if (ByDir.TryGetValue(dir, out string? cid) && ByCid.TryGetValue(cid, out string? d) && SameDir(d, dir))
                ByCid.Remove(cid);
            ByDir.Remove(dir);
        }
    }

    /// <summary>
    /// Walk the candidate folders; the first directory with cid
    /// <paramref name="want"/> ends the search. Returns the number of directories examined.
    /// </summary>
    /// <param name="want">cid to look for, or <c>null</c> for a complete rebuild run.</param>
    private static int Scan(string? hint, string? want, out int hashed)
    {
        hashed = 0;
        var dirs = Candidates(hint);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int examined = 0;

        foreach (string dir in dirs)
        {
            examined++;
            seen.Add(dir);
            string? cid = CidOf(dir, out bool cached);
            // A candidate without a readable cid is forgotten rather than left as a stale entry.
            if (cid == null) { Forget(dir); continue; }     // vanished without notice
            if (!cached) hashed++;

            Register(dir, cid);
            // A targeted search stops at the first match, so folders after it are neither hashed
            // nor registered.
            if (want != null && cid == want) return examined;
        }

        // A full rebuild also evicts directories that are gone.
        if (want == null)
        {
            lock (Gate)
            {
                // Only a full run has seen every candidate, so only then can unseen directories be
                // treated as gone.
                foreach (string d in ByDir.Keys.Where(k => !seen.Contains(k)).ToList())
                {
                    if (ByCid.TryGetValue(ByDir[d], out string? cid) && SameDir(cid, d)) ByCid.Remove(ByDir[d]);
                    ByDir.Remove(d);
                }
            }
        }

        return examined;
    }

    /// <summary>
    /// Folders that may hold a map, in this order: the active map, the selected map
    /// folder, the folders matching the host hint, then the download folder, the
    /// <c>_exp</c> folder, one level under the configured root and the editor's save
    /// folder. Under the root and the editor folder, entries starting with <c>_</c>,
    /// <c>.</c> or <c>~</c> are skipped.
    /// </summary>
    private static List<string> Candidates(string? hint)
    {
        var root = new List<string>();
        string? maps = null;
        try
        {
            maps = MapsRoot;
            if (Directory.Exists(maps))
            {
                string net = Path.Combine(maps, NetDir);
                if (Directory.Exists(net)) root.AddRange(MapDirs(net, false));
                string exp = Path.Combine(maps, "_exp");
                if (Directory.Exists(exp)) root.AddRange(MapDirs(exp, false));
                root.AddRange(MapDirs(maps, true));
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Forge/Online] Kartenindex: Kartenordner nicht lesbar: " + e.Message); }

        // the editor's save folder, if it differs from the game root
        try
        {
            string editorRoot = Full(LorviNex.Editor.EditorSession.MapsRoot());
            // IsNetName keeps the editor folder from being scanned twice when it is itself the
            // _net folder.
            if (!SameDir(editorRoot, maps ?? "") && !IsNetName(editorRoot) && Directory.Exists(editorRoot))
                root.AddRange(MapDirs(editorRoot, true));
        }
        catch { }

        // Highest priority: the map directory actually loaded.
        var head = new List<string>();
        string? active = LorviNex.Generation.RuntimeGenerator.ActiveMapDir;
        if (!string.IsNullOrEmpty(active) && File.Exists(Path.Combine(active, "map.json")))
            head.Add(Full(active));
        // Then the selected map folder.
        string? sel = Plugin.MapFile?.Value;
        if (!string.IsNullOrWhiteSpace(sel) && File.Exists(Path.Combine(sel, "map.json")))
            head.Add(Full(sel));
        // Then the folders matching the host hint from the room.
        List<string> ordered = head;
        if (!string.IsNullOrWhiteSpace(hint))
        {
            // Hint matches keep the order of the root list: downloads first, then _exp, then user
            // maps.
            ordered.AddRange(root.Where(d => Matches(d, hint.Trim())));
        }

        // duplicates out, order kept
        var list = new List<string>();
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Folders in the head and hint lists also appear in root; the first position wins, so
        // priority is kept.
        foreach (string d in ordered.Concat(root))
            if (set.Add(d)) list.Add(d);
        return list;
    }

    /// <summary>All directories under <paramref name="parent"/> carrying a <c>map.json</c>.</summary>
    private static IEnumerable<string> MapDirs(string parent, bool skipSpecial)
    {
        var found = new List<string>();
        foreach (string d in Directory.GetDirectories(parent))
        {
            string name = Path.GetFileName(d);
            if (skipSpecial && (name.StartsWith('_') || name.StartsWith('.') || name.StartsWith('~'))) continue;
            if (File.Exists(Path.Combine(d, "map.json"))) found.Add(Full(d));
        }
        found.Sort(StringComparer.Ordinal);             // alphabetical, culture-independent
        return found;
    }

    /// <summary>All download folders (<c>&lt;name&gt;@&lt;12 hex&gt;</c>) for a cid.</summary>
    private static IEnumerable<string> NetDirsFor(string cid)
    {
        var found = new List<string>();
        try
        {
            string net = NetRoot;
            if (Directory.Exists(net))
                foreach (string d in Directory.GetDirectories(net, "*@" + cid[..12]))
                    if (File.Exists(Path.Combine(d, "map.json"))) found.Add(Full(d));
        }
        catch { }
        found.Sort(StringComparer.Ordinal);
        return found;
    }

    /// <summary>Does <paramref name="dir"/> look like the map named by <paramref name="hint"/>?</summary>
    private static bool Matches(string dir, string hint)
    {
        string name = Path.GetFileName(dir);
        // <name>@<cid> (download) → compare the name part only.
        int at = name.LastIndexOf('@');
        // A name starting with '@' (at == 0) is compared whole.
        string folder = at > 0 ? name[..at] : name;

        // The hint may be a path: also compare it with underscores and its last segment.
        string folderUs = hint.Replace('/', '_').Replace('\\', '_');
        // LastIndexOfAny returns -1 when there is no separator, so the slice then takes the whole
        // hint.
        string last = hint[(hint.LastIndexOfAny(['/', '\\']) + 1)..];
        if (string.Equals(folder, hint, StringComparison.OrdinalIgnoreCase)
            || string.Equals(folder, folderUs, StringComparison.OrdinalIgnoreCase)
            || string.Equals(folder, last, StringComparison.OrdinalIgnoreCase)) return true;

        // Otherwise the id in the map's identity header decides. Reading the header is
        // cheap; hashing is not.
        return MapIdentity.ReadHeader(dir, out string? id, out _, out _)
               && string.Equals(id, hint, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The host hint from the room snapshot, if the room is about this cid.</summary>
    private static string? HintFor(string cid)
    {
        try
        {
            RoomSnapshot? s = SessionState.Room;
            // The hint is used only while the room's cid equals the one being looked up, so it
            // cannot steer a search for a different map.
            return s != null && string.Equals(s.Cid, cid, StringComparison.OrdinalIgnoreCase) ? s.MapId : null;
        }
        catch { return null; }
    }

    private static bool IsNet(string dir) => IsNetName(Path.GetDirectoryName(dir) ?? "");
    private static bool IsNetName(string dir) => string.Equals(Path.GetFileName(dir), NetDir, StringComparison.OrdinalIgnoreCase);
    private static string Full(string dir) => Path.GetFullPath(dir).TrimEnd('\\', '/');
    private static bool SameDir(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
