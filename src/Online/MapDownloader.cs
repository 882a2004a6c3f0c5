/*
 * Downloads and installs one map or content package as a coroutine-driven job. Ensure registers a
 * DownloadJob in a shared static list, or joins an identical unfinished one, and starts Run. Run
 * checks for an existing install, then fetches and validates the manifest. It reuses matching
 * local files into a staging folder on a worker thread, downloads the rest through up to Parallel
 * FileTask coroutines, and installs from staging. Disk work goes through Threaded, which polls a
 * Task each frame, and every end state passes through Finish, which settles the job once, logs and
 * fires its callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Online
{
    /// <summary>
    /// Download/install of one map (<see cref="DownloadJob"/>): fetch the manifest, reuse every
    /// locally available byte before any network, fetch the missing files into a staging folder
    /// (hash-verified, retried), then install. Coroutines.
    /// </summary>
    internal static class MapDownloader
    {
        /// <summary>Parallel file downloads per job.</summary>
        internal const int Parallel = 3;
        /// <summary>
        /// Attempts per file in FileTask.Run. With 3, a retryable failure waits 1 s after the first
        /// try and 4 s after the second unless the server sends a retry delay, and the third
        /// failure is final.
        /// </summary>
        private const int MaxTries = 3;
        /// <summary>
        /// Cap on registered jobs. Only finished jobs are evicted, so unfinished jobs can push the
        /// count above it.
        /// </summary>
        private const int KeepJobs = 8;
        /// <summary>
        /// Bytes per mebibyte, used only to format log sizes; e.g. 3145728 bytes log as 3.0 MB.
        /// </summary>
        private const double MB = 1024.0 * 1024.0;

        /// <summary>
        /// Registry of known jobs in start order, read and written by Ensure, Jobs and Current.
        /// Current's fallback to the last entry depends on this order.
        /// </summary>
        private static readonly List<DownloadJob> _jobs = new List<DownloadJob>();

        /// <summary>Bytes recreated locally via filesystem hardlink instead of a disk copy (native only).</summary>
        internal static long LinkedBytes;

        /// <summary>
        /// Win32 hardlink call used only by TryLink. It signals failure by returning false, and
        /// TryLink's catch-all also turns a missing DLL or entry point into false.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateHardLink", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLink(string newFile, string existingFile, IntPtr reserved);

        /// <summary>
        /// Start (or join) the download of <paramref name="r"/>. <b>Main thread.</b>
        /// Idempotent: an identical running job is returned instead of starting a twin.
        /// </summary>
        internal static DownloadJob Ensure(MapRef r, Action<DownloadJob> done = null)
        {
            // A null reference returns a null job and registers no callback, so callers must
            // handle null.
            if (r == null)
            {
                return null;
            }
            // Joins only unfinished jobs for the same map, as defined by Same. A finished job for
            // that map is ignored and a fresh job starts.
            DownloadJob existing = _jobs.FirstOrDefault(j => !j.Finished && Same(j.Ref, r));
            if (existing != null)
            {
                // The grant is copied only when the running job has none, so a job's existing
                // grant is never overwritten. Requests that read Job.Ref.Grant afterwards, such as
                // each FileTask attempt, then send it.
                if (!string.IsNullOrEmpty(r.Grant) && string.IsNullOrEmpty(existing.Ref.Grant))
                {
                    // The join target may be a job that was started without a grant.
                    existing.Ref.Grant = r.Grant;
                }
                // Callbacks added to a running job fire once, from Finish, alongside those of the
                // caller that started it.
                if (done != null)
                {
                    existing.Callbacks.Add(done);
                }
                return existing;
            }
            // A fresh job shows the map's title, or its id, and announced size until Run resets
            // the progress.
            DownloadJob job = new DownloadJob { Ref = r, State = JobState.Queued };
            if (done != null)
            {
                job.Callbacks.Add(done);
            }
            job.Progress.SetStep("Warte auf Start", "Waiting to start");
            job.Progress.SetFile(r.Title ?? r.Id, r.Size);
            // The new job is added before eviction, so it counts toward KeepJobs but is never
            // removed itself, being unfinished.
            _jobs.Add(job);
            // Keep the registry small: finished jobs beyond the cap are forgotten.
            while (_jobs.Count > KeepJobs)
            {
                // Evicts the oldest finished job, one per pass. The loop stops once no finished
                // job remains; e.g. nine unfinished jobs all stay.
                DownloadJob old = _jobs.FirstOrDefault(j => j.Finished);
                if (old == null)
                {
                    break;
                }
                _jobs.Remove(old);
            }
            // Run is a lazy iterator, so none of its code executes until the runner steps it.
            // Routine holds whatever the runner returns.
            job.Routine = OnlineRunner.Run(Run(job));
            if (job.Routine == null && !job.Finished)
            {
                // Without a runner a queued job can never progress – it would sit there forever.
                // Ending it keeps Finished reliable for every caller.
                Finish(job, JobState.Failed, "no_runner", "Online-Dienst nicht bereit (kein Runner).",
                    "Online service not ready (no runner).");
            }
            return job;
        }

        /// <summary>Request cooperative cancellation (checked between files and in long transfers).</summary>
        internal static void Cancel(DownloadJob job)
        {
            // Null or already finished jobs are left alone, so a late cancel cannot overwrite the
            // final progress text.
            if (job == null || job.Finished)
            {
                return;
            }
            // Only sets a flag. Run, the planning worker and each FileTask poll it, so the job
            // ends Canceled at the next check rather than at once.
            job.CancelRequested = true;
            job.Progress.SetStep("Wird abgebrochen …", "Canceling …");
        }

        /// <summary>
        /// Returns a snapshot array, so callers can enumerate while Ensure adds or evicts jobs.
        /// </summary>
        internal static IReadOnlyList<DownloadJob> Jobs => _jobs.ToArray();

        /// <summary>The job most recently in progress, else the newest job.</summary>
        internal static DownloadJob Current
        {
            get
            {
                // Prefers the newest unfinished job. With none running it falls back to the newest
                // job of any state, and to null for an empty list.
                return _jobs.LastOrDefault(j => !j.Finished) ?? _jobs.LastOrDefault();
            }
        }

        // ------------------------------------------------------------------ paths

        /// <summary>
        /// Manifest URL. A full package id is fetched under <c>/manifests/</c>; otherwise the
        /// id/revision path is used.
        /// </summary>
        internal static string ManifestPath(MapRef r)
        {
            // Trims and lowercases the package id so a padded or uppercase hash still passes the
            // hex test below.
            string pkg = (r.Pkg ?? "").Trim().ToLowerInvariant();
            // A package id counts as full only when it is exactly 64 lowercase hex digits, the
            // length of a hex SHA-256. Anything else, including empty, falls back to the
            // id/revision route.
            if (pkg.Length == 64 && pkg.All(ch =>
                    (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f')))
            {
                return "/manifests/" + pkg;
            }
            // Example: Kind "npc", Id "a b", Rev 3 gives /npcs/a%20b/revisions/3/manifest. A null
            // Kind maps to maps.
            return "/" + Plural(r.Kind) + "/" + Uri.EscapeDataString(r.Id ?? "")
                   + "/revisions/" + r.Rev + "/manifest";
        }

        /// <summary>File URL: <c>/files/{sha256}</c>.</summary>
        internal static string FilePath(string sha256)
        {
            // The file is addressed by its content hash, so every manifest listing the same
            // SHA-256 fetches the same URL. The hash is inserted as is; CheckManifest has reduced
            // it to 64 lowercase hex digits before any FileTask calls this.
            return "/files/" + sha256;
        }

        /// <summary>
        /// Fetch and decode one revision's manifest. Coroutine.
        /// </summary>
        internal static IEnumerator FetchManifest(MapRef r, Action<Manifest> ok, Action<ApiError> fail)
        {
            // The Get callbacks only record the outcome; decisions are made after the request
            // coroutine completes.
            Manifest got = null;
            ApiError err = null;
            yield return PmfApi.Get<Manifest>(ManifestPath(r), m => got = m,
                e => err = e, session: true,
                headers: PmfApi.GrantHeaders(r.Grant));
            // An error goes to fail and ok is not called, so each path through this coroutine
            // invokes at most one of the two callbacks.
            if (err != null)
            {
                fail?.Invoke(err);
                yield break;
            }
            // A successful request that decoded to nothing is reported as a bad_manifest error
            // with status 200, so callers handle a single error path.
            if (got == null)
            {
                fail?.Invoke(new ApiError { Status = 200, Code = "bad_manifest", Message = "Leeres Manifest" });
                yield break;
            }
            ok?.Invoke(got);
        }

        /// <summary>
        /// True for every download target the game may write; everything else is refused.
        /// Defense in depth before any bytes hit disk.
        /// </summary>
        internal static bool AllowedPath(string relPath)
        {
            // Delegates to PackRules. CheckManifest rejects the whole manifest on the first path
            // this refuses.
            return PackRules.AllowedDownload(relPath);
        }

        // ------------------------------------------------------------------ job runner

        private static IEnumerator Run(DownloadJob job)
        {
            // Drives one job through lookup, manifest, planning, download and install. Each exit
            // after the initial checks goes through Finish or Fail, and each yield hands control
            // back to the runner.
            TransferProgress p = job.Progress;
            MapRef r = job.Ref;
            // Cancel check shared with the worker-thread code; it only reads the flag.
            Func<bool> cancel = () => job.CancelRequested;

            p.Reset();
            job.State = JobState.Planning;
            p.SetStep("Suche Karte lokal", "Looking for the map locally");

            // Nothing to do when the same revision is already on disk — unless the server
            // announced a different package for it: then the existing folder is refreshed
            // through the same file loop below.
            string have = null;
            bool refresh = false;
            // Content kinds (asset, item, npc) are found and installed through NetContent, all
            // other kinds through MapStore.
            bool content = IsContentKind(r.Kind);
            if (!content)
            {
                // The lookup touches the disk, so it runs on a worker. have and refresh are set
                // before the yield returns, inside the worker or through the done callback.
                yield return Threaded(() =>
                {
                    string found = MapStore.DirFor(r.Cid);
                    // A refresh is only considered when a folder was found by CID; content kinds
                    // never take the refresh path.
                    refresh = found != null && MapStore.NeedsRefresh(r.Cid, r.Pkg);
                    return found;
                }, v => have = v);
            }
            else
            {
                yield return Threaded(() => NetContent.FindInstalled(r.Kind, r.Id, r.Pkg),
                    v => have = v);
            }
            // Logging only. A refresh then runs through manifest, planning and download like a
            // fresh install, reusing whatever matching files planning finds.
            if (refresh)
            {
                Plugin.Log.LogInfo("[Forge/Online] '" + r.Id + "' liegt hier (cid gleich), aber aus "
                                   + "einem anderen Paket als " + (r.Pkg ?? "").Substring(0,
                                       Math.Min(12, (r.Pkg ?? "").Length))
                                   + "… – lade das Paket nach (nur geänderte Dateien, z. B. die "
                                   + "Platzierungs-Aufzeichnung).");
            }
            // An existing install ends the job as Done without any network request.
            if (have != null && !refresh)
            {
                job.InstalledDir = have;
                // For non-content maps stored under a _net folder, the entry is touched through
                // MapStore. The separators on both sides stop a folder name that merely contains
                // _net from matching.
                if (!content
                    && have.IndexOf(Path.DirectorySeparatorChar + "_net" + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    MapStore.Touch(have, null, null, null);
                }
                p.SetStep("Karte liegt schon vor", "Map already available");
                Finish(job, JobState.Done);
                yield break;
            }

            // Cancellation is checked between phases. A cancel during the local lookup takes
            // effect here, before any request.
            if (cancel())
            {
                Finish(job, JobState.Canceled);
                yield break;
            }

            // --- manifest
            job.State = JobState.Manifest;
            p.SetStep("Hole Dateiliste", "Fetching file list");
            p.SetFile("", 0);
            Manifest m = null;
            ApiError err = null;
            // FetchManifest reports through one of the two callbacks, so afterwards either m or
            // err is set.
            yield return FetchManifest(r, v => m = v, e => err = e);
            if (err != null)
            {
                // FailApi prefers the server's own error code over "manifest".
                FailApi(job, "manifest", err, "Dateiliste der Karte nicht abrufbar",
                    "Could not fetch the map's file list");
                yield break;
            }
            // CheckManifest also normalises hashes, fills in default modes and may set Ref.Cid, so
            // it must run before the manifest is stored or used.
            if (!CheckManifest(job, m))
            {
                yield break;
            }
            job.Manifest = m;
            // Totals come from the validated manifest; e.g. files of 10 and 20 bytes give 30 bytes
            // over 2 files. Reuse and download progress then count against them.
            long total = m.Files.Sum(f => f.Size);
            p.SetTotals(total, m.Files.Count);
            Plugin.Log.LogInfo(string.Format(
                "[Forge/Online] Download '{0}' rev {1}: {2} Dateien, {3:0.0} MB laut Manifest.",
                r.Id, r.Rev, m.Files.Count, total / MB));

            if (cancel())
            {
                Finish(job, JobState.Canceled);
                yield break;
            }

            // --- plan: reuse every local byte first
            job.State = JobState.Planning;
            p.SetStep("Prüfe vorhandene Dateien", "Checking files already on disk");
            // Staging folder for this reference. Files left there by an interrupted run are reused
            // in pass 1 below.
            string staging = MapStore.StagingDir(r);
            List<ManifestFile> missing = null;
            long reused = 0;
            int reusedFiles = 0;
            string planError = null;
            // NoLocal skips all local reuse, so every file is downloaded and existing staging
            // files are overwritten without being checked.
            bool noLocal = job.NoLocal;
            // Snapshot of the shared hardlink counter, so the log below reports only the bytes
            // linked during this plan. Interlocked.Read keeps the 64-bit read atomic even on
            // 32-bit platforms.
            long linkedBefore = Interlocked.Read(ref LinkedBytes);
            if (noLocal)
            {
                Plugin.Log.LogInfo("[Forge/Online] Download '" + r.Id
                                   + "': Test ohne lokale Dateien (noLocal).");
            }
            // All planning I/O runs on one worker. Results come back through captured locals
            // because the done callback discards the return value, and planError records any
            // thrown exception.
            yield return Threaded(() =>
            {
                try
                {
                    Directory.CreateDirectory(staging);
                    List<ManifestFile> need = new List<ManifestFile>();
                    List<ManifestFile> unplaced = new List<ManifestFile>();
                    // 1. files already correct at their own path inside the staging folder
                    //    (interrupted download from this very revision)
                    foreach (ManifestFile f in m.Files)
                    {
                        if (cancel())
                        {
                            // An early return leaves missing null; the cancel check after the
                            // yield ends the job before that null is reported as an incomplete
                            // plan.
                            return 0;
                        }
                        // TargetPath throws for paths that leave staging, which lands in the catch
                        // and fails the job as a local file error.
                        string target = TargetPath(staging, f.Path);
                        p.SetFile(f.Path, f.Size);
                        // Reuse needs both size and SHA-256 to match. The size check comes first,
                        // so a file of the wrong size is never hashed.
                        bool ok = !noLocal && File.Exists(target)
                                  && new FileInfo(target).Length == f.Size
                                  && MapStore.Sha256File(target) == f.Sha256;
                        if (ok)
                        {
                            p.AddSkipped(f.Size);
                            p.FileDone(skipped: true);
                            reused += f.Size;
                            reusedFiles++;
                        }
                        else
                        {
                            need.Add(f);
                        }
                    }
                    // 2. everything else in one pass over all installed maps: any duplicate
                    //    elsewhere is enough
                    p.SetStep("Suche gleiche Dateien in deinen Karten", "Looking for identical files in your maps");
                    // FindFiles is called once for all still-needed files and maps a hash to a
                    // local source path. With noLocal an empty map forces every file to be
                    // downloaded.
                    Dictionary<string, string> byHash = noLocal
                        ? new Dictionary<string, string>()
                        : MapStore.FindFiles(need, cancel);
                    foreach (ManifestFile f in need)
                    {
                        if (cancel())
                        {
                            return 0;
                        }
                        string src;
                        // A hash hit alone is not enough: CopyVerified checks the placed copy
                        // again, and a failed copy or check leaves the file to be downloaded.
                        if (byHash.TryGetValue(f.Sha256, out src)
                            && CopyVerified(src, TargetPath(staging, f.Path), f))
                        {
                            p.AddSkipped(f.Size);
                            p.FileDone(skipped: true);
                            reused += f.Size;
                            reusedFiles++;
                        }
                        else
                        {
                            unplaced.Add(f);
                        }
                    }
                    // missing is set only after both passes complete, so a null value later means
                    // the worker returned early or failed.
                    missing = unplaced;
                }
                catch (Exception e)
                {
                    planError = e.Message;
                }
                return 0;
            }, _ => { });
            if (cancel())
            {
                Finish(job, JobState.Canceled);
                yield break;
            }
            // Covers a worker that ended without setting either result, e.g. a faulted task
            // reported through Threaded, so the code below can rely on missing being non-null.
            if (planError == null && missing == null)
            {
                planError = "Planung unvollständig";
            }
            if (planError != null)
            {
                Fail(job, "local_io", "Lokaler Dateifehler: " + planError, "Local file error: " + planError);
                yield break;
            }
            // Linked bytes are part of the reused total; they are shown separately because they
            // took no new disk space.
            Plugin.Log.LogInfo(string.Format(
                "[Forge/Online] Download '{0}': {1} Datei(en) ({2:0.0} MB) lokal vorhanden " +
                "(davon {3:0.0} MB fest verknüpft, ohne neuen Platz), {4} zu laden ({5:0.0} MB).",
                r.Id, reusedFiles, reused / MB, (Interlocked.Read(ref LinkedBytes) - linkedBefore) / MB,
                missing.Count, missing.Sum(f => f.Size) / MB));

            // --- fetch what is missing into staging (bounded parallelism)
            if (missing.Count > 0)
            {
                job.State = JobState.Downloading;
                p.SetStep("Lade Dateien", "Downloading files");
                // baseDone starts at the bytes already counted during reuse and grows by each
                // completed file's size. Overall progress is then baseDone plus the bytes of files
                // still in flight.
                long baseDone = p.BytesDone;
                // The largest files start first; e.g. sizes 5, 50 and 20 are queued as 50, 20, 5.
                Queue<ManifestFile> queue = new Queue<ManifestFile>(
                    missing.OrderByDescending(f => f.Size));
                List<FileTask> active = new List<FileTask>();
                string fatal = null;
                string fatalDe = null;
                string fatalEn = null;
                // Polls once per frame until all files are finished, a task reports a fatal error,
                // or cancellation is requested.
                while ((queue.Count > 0 || active.Count > 0) && fatal == null)
                {
                    if (cancel())
                    {
                        break;
                    }
                    // Tops up to Parallel running tasks. Each FileTask runs as its own coroutine
                    // and reports only through its Finished, error and Child progress fields.
                    while (active.Count < Parallel && queue.Count > 0)
                    {
                        FileTask t = new FileTask { File = queue.Dequeue(), Staging = staging, Job = job };
                        active.Add(t);
                        OnlineRunner.Run(t.Run());
                    }
                    // The sum is rebuilt every frame rather than accumulated, so a task that
                    // resets its child progress for a retry lowers the total instead of counting
                    // bytes twice.
                    long sum = baseDone;
                    foreach (FileTask a in active)
                    {
                        sum += a.Child.BytesDone;
                    }
                    // The label names the largest active file plus a count of the others; e.g.
                    // three active files show as "maps/a.bin (+2)".
                    FileTask big = null;
                    foreach (FileTask a in active)
                    {
                        if (big == null || a.File.Size > big.File.Size)
                        {
                            big = a;
                        }
                    }
                    if (big != null)
                    {
                        p.SetFile(big.File.Path + (active.Count > 1 ? " (+" + (active.Count - 1) + ")" : ""),
                                  big.File.Size);
                    }
                    p.SetBytes(sum);
                    // Finished tasks are removed in place; i-- keeps the index on the element that
                    // moved into the freed slot.
                    for (int i = 0; i < active.Count; i++)
                    {
                        FileTask a = active[i];
                        if (a.Finished)
                        {
                            active.RemoveAt(i--);
                            // The first failed task stops the loop, and its size is not added to
                            // baseDone.
                            if (a.ErrorCode != null)
                            {
                                fatal = a.ErrorCode;
                                fatalDe = a.ErrorDe;
                                fatalEn = a.ErrorEn;
                                break;
                            }
                            // A finished task's bytes move from the in-flight sum into baseDone,
                            // so they are counted once.
                            baseDone += a.File.Size;
                            p.FileDone(skipped: false);
                        }
                    }
                    yield return null;
                }
                // wait for child abort (cancel) or catch a leftover task
                if (fatal != null || cancel())
                {
                    // Setting the flag tells the remaining tasks to stop. The wait below lets
                    // every one finish, so no transfer is still running when the job ends.
                    job.CancelRequested = true;
                    while (active.Any(a => !a.Finished))
                    {
                        yield return null;
                    }
                    if (fatal != null)
                    {
                        // The flag was set only to stop sibling tasks. Clearing it lets the job
                        // end Failed with the file's error instead of looking like a user cancel.
                        job.CancelRequested = false;
                        Fail(job, fatal, fatalDe, fatalEn);
                    }
                    else
                    {
                        Finish(job, JobState.Canceled);
                    }
                    yield break;
                }
                // Once all transfers are done, progress equals exactly the reused plus downloaded
                // bytes.
                p.SetBytes(baseDone);
            }

            // --- install out of the staging folder.
            job.State = JobState.Installing;
            p.SetStep("Installiere Karte", "Installing map");
            p.SetFile("", 0);
            string dir = null;
            string installError = null;
            // Install and pruning do disk work on a worker. The install call returns null on
            // failure and sets installError.
            yield return Threaded(() =>
            {
                dir = content
                    ? NetContent.InstallPackage(staging, r, m, out installError)
                    : MapStore.Install(staging, r, m, out installError);
                // Pruning runs only after a successful non-content install.
                if (dir != null && !content)
                {
                    // Number of net maps kept when the setting is missing or reading it throws.
                    int keep = 10;
                    try
                    {
                        keep = OnlineConfig.NetMapsKeep?.Value ?? 10;
                    }
                    catch
                    {
                    }
                    MapStore.Prune(keep);
                }
                return 0;
            }, _ => { });
            // dir also stays null when the worker faulted; installError may then be null, which
            // the message concatenation tolerates.
            if (dir == null)
            {
                Fail(job, "install", "Installation fehlgeschlagen: " + installError,
                    "Installation failed: " + installError);
                yield break;
            }
            job.InstalledDir = dir;
            p.SetStep("Fertig", "Done");
            Finish(job, JobState.Done);
        }

        /// <summary>Validate the server's file list (paths, sizes, one checksum rule) into the job's error.</summary>
        private static bool CheckManifest(DownloadJob job, Manifest m)
        {
            // A null manifest, a null list or an empty list all fail as bad_manifest. Fail's false
            // doubles as this method's result.
            if (m?.Files == null || m.Files.Count == 0)
            {
                return Fail(job, "bad_manifest", "Dateiliste der Karte ist leer.",
                    "The map's file list is empty.");
            }
            UploadLimits lim = UploadLimits.Defaults;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long sum = 0;
            foreach (ManifestFile f in m.Files)
            {
                // Normalises each hash in place, so every later comparison sees a trimmed,
                // lowercase value.
                f.Sha256 = (f.Sha256 ?? "").Trim().ToLowerInvariant();
                if (!AllowedPath(f.Path))
                {
                    return Fail(job, "bad_path", "Unzulässige Datei im Paket: " + f.Path,
                        "Disallowed file in package: " + f.Path);
                }
                // After normalisation, a valid checksum is exactly 64 hex digits.
                if (f.Sha256.Length != 64 || !f.Sha256.All(Uri.IsHexDigit))
                {
                    return Fail(job, "bad_manifest", "Ungültige Prüfsumme für " + f.Path + ".",
                        "Invalid checksum for " + f.Path + ".");
                }
                // Negative sizes and sizes above the per-file limit are rejected under the same
                // code.
                if (f.Size < 0 || f.Size > lim.MaxFileBytes)
                {
                    return Fail(job, "file_too_large", "Datei zu groß: " + f.Path,
                        "File too large: " + f.Path);
                }
                // Case-insensitive duplicate paths.
                if (!seen.Add(f.Path))
                {
                    return Fail(job, "bad_manifest", "Datei doppelt im Paket: " + f.Path,
                        "Duplicate file in package: " + f.Path);
                }
                // Running total for the unpacked-size limit checked after the loop.
                sum += f.Size;
            }
            // The required entry file depends on kind: item.json for content kinds, map.json
            // otherwise. It is matched case-insensitively through seen.
            string entry = IsContentKind(job.Ref?.Kind) ? "item.json" : "map.json";
            if (!seen.Contains(entry))
            {
                return Fail(job, "bad_manifest", entry + " fehlt im Paket.", entry + " is missing from the package.");
            }
            if (sum > lim.MaxUnpackedBytes)
            {
                return Fail(job, "too_large", "Karte zu groß (" + ByteText.Size(sum) + ").",
                    "Map too large (" + ByteText.Size(sum) + ").");
            }
            // Package-version integrity: the whole downloaded revision must be the file list
            // the server announced — this is what blocks a mirror from switching a version's
            // files "secretly".
            foreach (ManifestFile f in m.Files)
            {
                // A mode of 0 is replaced with a default before hashing, so a missing mode and
                // that default give the same manifest hash.
                if (f.Mode == 0)
                {
                    f.Mode = 420;
                }
            }
            string computedSha;
            try
            {
                // If hashing throws, the hash is left empty. That fails the announced-package
                // check below and mismatches any non-empty server hash.
                computedSha = Manifest.ComputeSha(m.Files);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Forge/Online] Manifest-SHA nicht berechenbar: " + e.Message);
                computedSha = "";
            }
            // The announced package id takes priority; when present, the recomputed hash must
            // equal it.
            string pkg = (job.Ref.Pkg ?? "").Trim();
            if (pkg.Length > 0)
            {
                if (computedSha.Length != 64
                    || !string.Equals(computedSha, pkg, StringComparison.OrdinalIgnoreCase))
                {
                    Plugin.Log.LogWarning("[Forge/Online] Download '" + job.Ref.Id + "': Manifest-SHA "
                                          + (computedSha.Length == 0 ? "(leer)" : computedSha)
                                          + " ≠ angekündigt " + pkg + ".");
                    return Fail(job, "pkg_mismatch",
                        "Dateiliste passt nicht zur angekündigten Kartenversion.",
                        "File list does not match the announced map version.");
                }
            }
            else if (!string.IsNullOrEmpty(m.Sha))
            {
                // Without an announced package id, the server's own claim is the fallback.
                if (!string.Equals(computedSha, m.Sha.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return Fail(job, "bad_manifest", "Dateiliste der Karte ist in sich nicht stimmig.",
                        "The map's file list is inconsistent.");
                }
            }
            else
            {
                Plugin.Log.LogWarning("[Forge/Online] Download '" + job.Ref.Id
                                      + "': weder angekündigte noch Server-Manifest-SHA – "
                                      + "nur Einzeldatei-Hashes geprüft.");
            }
            // The server's CID is compared only when both sides have one. A reference without a
            // CID adopts the manifest's value, which Same then uses to match later requests.
            if (!string.IsNullOrEmpty(m.Cid) && !string.IsNullOrEmpty(job.Ref.Cid)
                && !string.Equals(m.Cid, job.Ref.Cid, StringComparison.OrdinalIgnoreCase))
            {
                return Fail(job, "cid_mismatch", "Kartenkennung (cid) des Servers weicht ab.",
                    "The server's map id (cid) differs.");
            }
            if (string.IsNullOrEmpty(job.Ref.Cid))
            {
                job.Ref.Cid = m.Cid;
            }
            return true;
        }

        /// <summary>Join <paramref name="rel"/> onto the staging root, refusing any escape.</summary>
        private static string TargetPath(string staging, string rel)
        {
            // The trailing separator makes the prefix test exact; e.g. a root of C:\staging\ does
            // not accept C:\staging2\x.
            string root = Path.GetFullPath(staging).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // Forward slashes from the manifest are converted first. GetFullPath resolves ".."
            // segments, and a rooted rel replaces the root in Combine, so either way the check
            // sees the real location.
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Pfad verlässt den Kartenordner: " + rel);
            }
            return full;
        }

        /// <summary>
        /// Hardlink a file from below the net root into place as the same file (native only):
        /// zero extra disk and zero copying time. Strictly best-effort → false when the files do
        /// not share a volume, and everything then falls back to a byte copy.
        /// </summary>
        private static bool TryLink(string src, string tmp)
        {
            try
            {
                // Only sources below the net root are linked; any other source returns false and
                // is copied instead.
                string root = Path.GetFullPath(MapStore.NetRoot).TrimEnd('\\', '/')
                              + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(src);
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                // Hardlinks need a single volume, so differing path roots skip the attempt.
                if (!string.Equals(Path.GetPathRoot(full), Path.GetPathRoot(Path.GetFullPath(tmp)),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                // A leftover temp file is removed first because the link call does not replace an
                // existing file.
                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                }
                return CreateHardLink(tmp, full, IntPtr.Zero);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copy <paramref name="src"/> to <paramref name="dst"/> and verify size + SHA-256.
        /// Worker thread safe (no Unity APIs).
        /// </summary>
        private static bool CopyVerified(string src, string dst, ManifestFile f)
        {
            try
            {
                // Works through a .cp temp file, so dst is replaced only after the copy has passed
                // its checks.
                Directory.CreateDirectory(Path.GetDirectoryName(dst) ?? ".");
                string tmp = dst + ".cp";
                // Bulky files outside the cache folder: try a hardlink first —
                // zero extra bytes on disk.
                bool copied = false;
                // Only files of at least 64 KiB outside cache/ are linked. A linked file shares
                // its data with the source rather than being an independent copy.
                if (f.Size >= 64 * 1024
                    && !f.Path.StartsWith("cache/", StringComparison.OrdinalIgnoreCase))
                {
                    copied = TryLink(src, tmp);
                    if (copied)
                    {
                        // Interlocked because planning runs on a worker thread while the counter
                        // is static.
                        Interlocked.Add(ref LinkedBytes, f.Size);
                    }
                }
                if (!copied)
                {
                    File.Copy(src, tmp, true);
                }
                // Verification applies to linked and copied files alike; a failed check deletes
                // the temp file.
                if (new FileInfo(tmp).Length != f.Size || MapStore.Sha256File(tmp) != f.Sha256)
                {
                    File.Delete(tmp);
                    return false;
                }
                // The delete comes first because File.Move does not overwrite an existing
                // destination.
                if (File.Exists(dst))
                {
                    File.Delete(dst);
                }
                File.Move(tmp, dst);
                return true;
            }
            catch (Exception e)
            {
                // Any failure returns false, so the caller downloads the file instead.
                Plugin.Trace("[Forge/Online] Lokale Kopie " + src + " → " + f.Path + " fehlgeschlagen: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Run <paramref name="work"/> on a worker thread, return the result on the main thread.
        /// </summary>
        private static IEnumerator Threaded<T>(Func<T> work, Action<T> done)
        {
            // Polls the task once per frame, so the calling coroutine resumes only after
            // completion and done runs on the coroutine's thread.
            Task<T> task = Task.Run(work);
            while (!task.IsCompleted)
            {
                yield return null;
            }
            // A faulted task is logged and reported as default(T), e.g. null for a string, so
            // callers see "no result" instead of an exception.
            if (task.IsFaulted)
            {
                Plugin.Log.LogWarning("[Forge/Online] Hintergrundarbeit fehlgeschlagen: "
                                      + task.Exception?.GetBaseException().Message);
                done(default(T));
                yield break;
            }
            done(task.Result);
        }

        // ------------------------------------------------------------------ errors

        /// <summary>Server/transport outcome → (German, English) user text.</summary>
        private static (string, string) Reason(ApiError e)
        {
            // Offline takes precedence over any status code.
            if (e.Offline)
            {
                return ("Server nicht erreichbar – Internetverbindung prüfen.",
                        "Server unreachable – check your internet connection.");
            }
            switch (e.Status)
            {
                case 401: return ("Anmeldung abgelaufen – bitte erneut versuchen.",
                                  "Session expired – please try again.");
                case 403: return ("Kein Zugriff auf diese Karte (privat oder gesperrt).",
                                  "No access to this map (private or blocked).");
                case 404: return ("Karte oder Datei gibt es auf dem Server nicht mehr.",
                                  "Map or file no longer exists on the server.");
                case 410: return ("Karte wurde entfernt.", "Map was removed.");
                case 429: return ("Zu viele Anfragen – gleich noch einmal versuchen.",
                                  "Too many requests – try again shortly.");
            }
            // Other codes of 500 and above get a generic server-error text. Anything else uses the
            // server message, or "HTTP n" when the message is empty, for both languages.
            if (e.Status >= 500)
            {
                return ("Serverfehler (HTTP " + e.Status + ").",
                        "Server error (HTTP " + e.Status + ").");
            }
            string d = string.IsNullOrEmpty(e.Message) ? "HTTP " + e.Status : e.Message;
            return (d, d);
        }

        private static void FailApi(DownloadJob job, string code, ApiError e, string de, string en)
        {
            (string r, string rEn) = Reason(e);
            // A server error code, when present, replaces the caller's generic code.
            Fail(job, string.IsNullOrEmpty(e.Code) ? code : e.Code, de + ": " + r, en + ": " + rEn);
        }

        /// <summary>
        /// Returns false so validation code can return Fail(...) directly.
        /// </summary>
        private static bool Fail(DownloadJob job, string code, string de, string en)
        {
            Finish(job, JobState.Failed, code, de, en);
            return false;
        }

        private static void Finish(DownloadJob job, JobState state,
            string code = null, string de = null, string en = null)
        {
            // Finish takes effect once per job. Later calls, such as a cancel after a failure,
            // change nothing and do not fire callbacks again.
            if (job.Finished)
            {
                return;
            }
            job.State = state;
            if (state == JobState.Failed)
            {
                job.Error = de ?? "";
                job.Progress.Fail(code, de, en);
            }
            else if (state == JobState.Canceled)
            {
                job.Progress.Cancel();
            }
            else
            {
                job.Progress.Finish();
            }
            string line = job.Progress.LogLine();
            if (state == JobState.Failed)
            {
                Plugin.Log.LogWarning(line + " Karte '"
                                      + job.Ref?.Id + "' rev " + job.Ref?.Rev + ".");
            }
            else
            {
                Plugin.Log.LogInfo(line + " Karte '" + job.Ref?.Id + "' rev " + job.Ref?.Rev
                                   + (job.InstalledDir.Length > 0 ? " → " + job.InstalledDir : "") + ".");
            }
            // Callbacks run over a copy, and each has its own catch, so a callback that adds
            // callbacks or throws cannot stop the others or the runner.
            foreach (Action<DownloadJob> cb in job.Callbacks.ToArray())
            {
                try
                {
                    cb(job);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("[Forge/Online] Download-Rückruf: " + e);
                }
            }
        }

        /// <summary>Same map: package id first, else CID.</summary>
        private static bool Same(MapRef a, MapRef b)
        {
            if (a == null || b == null)
            {
                return false;
            }
            // Package ids decide when both sides have one. Otherwise both CIDs must match and be
            // non-empty, so two references without CIDs never count as the same.
            if (!string.IsNullOrEmpty(a.Pkg) && !string.IsNullOrEmpty(b.Pkg))
            {
                return string.Equals(a.Pkg, b.Pkg, StringComparison.OrdinalIgnoreCase);
            }
            return !string.IsNullOrEmpty(a.Cid) && string.Equals(a.Cid, b.Cid, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsContentKind(string kind)
        {
            return string.Equals(kind, "asset", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(kind, "item", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(kind, "npc", StringComparison.OrdinalIgnoreCase);
        }

        private static string Plural(string kind)
        {
            // Null and unknown kinds map to maps.
            switch ((kind ?? "map").ToLowerInvariant())
            {
                case "asset": return "assets";
                case "item": return "items";
                case "npc": return "npcs";
                case "biome": return "biomes";
                default: return "maps";
            }
        }

        /// <summary>One file's transfer inside a parallel job (retry owner; bytes reported to the child progress).</summary>
        private sealed class FileTask
        {
            internal ManifestFile File;
            internal string Staging;
            internal DownloadJob Job;
            /// <summary>
            /// Per-file progress, summed by the parent loop each frame into the job's overall
            /// bytes.
            /// </summary>
            internal readonly TransferProgress Child = new TransferProgress(TransferKind.Download);
            /// <summary>
            /// Finished and the error fields are written by Run and read each frame by the parent.
            /// Finished with a null ErrorCode means success or a cancel.
            /// </summary>
            internal bool Finished;
            internal string ErrorCode;
            internal string ErrorDe;
            internal string ErrorEn;

            internal IEnumerator Run()
            {
                // Downloads go to a .dl temp file beside the target, so a partial file never sits
                // at the final path.
                string target = TargetPath(Staging, File.Path);
                string temp = target + ".dl";
                for (int attempt = 1; attempt <= MaxTries; attempt++)
                {
                    if (Job.CancelRequested)
                    {
                        break;
                    }
                    // Each attempt resets the child progress, so a retried file restarts its byte
                    // count from zero.
                    Child.Reset();
                    ApiError err = null;
                    bool ok = false;
                    try
                    {
                        // Directory errors are ignored here; a missing folder then shows up as a
                        // failed download or a failed move.
                        Directory.CreateDirectory(Path.GetDirectoryName(target) ?? Staging);
                    }
                    catch
                    {
                    }
                    // The transfer polls the job's cancel flag and sends the grant current at each
                    // attempt.
                    yield return PmfApi.Download(MapDownloader.FilePath(File.Sha256), temp, null, Child, () => Job.CancelRequested,
                        () => ok = true, e => err = e, session: true,
                        headers: PmfApi.GrantHeaders(Job.Ref?.Grant));
                    // A cancel during the transfer ends the task without an error code.
                    if (Job.CancelRequested)
                    {
                        break;
                    }
                    if (ok)
                    {
                        // Size + SHA check of the downloaded bytes, then a move into place
                        // (only this target path is touched — nothing else gets overwritten).
                        string verdict = null;
                        // Verification and the move run on a worker. Any exception message becomes
                        // the verdict and is treated like a corrupted file.
                        yield return Threaded(() =>
                        {
                            try
                            {
                                FileInfo fi = new FileInfo(temp);
                                if (!fi.Exists)
                                {
                                    return "fehlt";
                                }
                                if (fi.Length != File.Size)
                                {
                                    return string.Format("Größe {0} statt {1}", fi.Length, File.Size);
                                }
                                if (MapStore.Sha256File(temp) != File.Sha256)
                                {
                                    return "Prüfsumme falsch";
                                }
                                if (System.IO.File.Exists(target))
                                {
                                    System.IO.File.Delete(target);
                                }
                                System.IO.File.Move(temp, target);
                                return null;
                            }
                            catch (Exception e)
                            {
                                return e.Message;
                            }
                        }, v => verdict = v);
                        if (verdict == null)
                        {
                            Child.SetBytes(File.Size);
                            Finished = true;
                            yield break;
                        }
                        Plugin.Log.LogWarning(string.Format(
                            "[Forge/Online] Datei {0} fehlerhaft ({1}), Versuch {2}/{3}.",
                            File.Path, verdict, attempt, MaxTries));
                        try
                        {
                            System.IO.File.Delete(temp);
                        }
                        catch
                        {
                        }
                        // A failed check becomes a hash_mismatch error, so it takes the same retry
                        // path as server errors.
                        err = new ApiError { Status = 200, Code = "hash_mismatch", Message = verdict };
                    }
                    else
                    {
                        Plugin.Log.LogWarning(string.Format(
                            "[Forge/Online] Datei {0}: {1} {2} (HTTP {3}), Versuch {4}/{5}.",
                            File.Path, err?.Code, err?.Message, err?.Status, attempt, MaxTries));
                    }
                    // Retries only offline errors, 5xx, 429 and failed checks; e.g. a 404 fails at
                    // once on attempt 1, and a 503 on attempt 3 is final.
                    bool retryable = err != null
                        && (err.Offline || err.Status >= 500 || err.Status == 429 || err.Code == "hash_mismatch");
                    if (!retryable || attempt == MaxTries)
                    {
                        Describe(err, File.Path);
                        Finished = true;
                        yield break;
                    }
                    // The wait is the server's retry delay capped at 30 s, else 1 s after attempt
                    // 1 and 4 s after attempt 2; e.g. a 120 s delay waits 30 s.
                    float wait = err.RetryAfterSec > 0 ? Mathf.Min(err.RetryAfterSec, 30)
                        : (attempt == 1 ? 1f : 4f);
                    float until = Time.realtimeSinceStartup + wait;
                    // Uses real time, so the wait is unaffected by time scaling, and a cancel cuts
                    // it short.
                    while (Time.realtimeSinceStartup < until && !Job.CancelRequested)
                    {
                        yield return null;
                    }
                }
                // Reached only through a cancel break, so the task finishes without an error code.
                Finished = true;
            }

            private void Describe(ApiError e, string path)
            {
                // A null error, where the transfer reported neither success nor an error, becomes
                // a generic download failure.
                if (e == null)
                {
                    ErrorCode = "download";
                    ErrorDe = "Download fehlgeschlagen: " + path;
                    ErrorEn = "Download failed: " + path;
                    return;
                }
                if (e.Code == "hash_mismatch")
                {
                    ErrorCode = "hash_mismatch";
                    ErrorDe = "Datei " + path + " kam beschädigt an (" + e.Message + ").";
                    ErrorEn = "File " + path + " arrived corrupted (" + e.Message + ").";
                    return;
                }
                (string de, string en) = Reason(e);
                // Without a server code the HTTP status is used; e.g. 404 gives http_404.
                ErrorCode = string.IsNullOrEmpty(e.Code) ? "http_" + e.Status : e.Code;
                ErrorDe = "Datei " + path + " nicht ladbar: " + de;
                ErrorEn = "Could not download " + path + ": " + en;
            }
        }
    }
}
