using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Airport;
using LorviNex.Generation;

namespace LorviNex.Online
{
    /// <summary>
    /// "Im Editor oeffnen" for moderators: the moderator's own download path for maps
    /// that the public catalog does not list. It asks the server for the map's detail
    /// (GET /maps/{id}), downloads the revision named there through MapDownloader and
    /// copies the result to maps/_mod/{id}, with a marker file instead of the online marker.
    ///
    /// Opening then starts the normal flight in edit mode (StartFlight with mapdir=_mod/{id}).
    /// Errors before the flight surface as text in the moderation list and in the log.
    /// Changes to the copy stay local; nothing changes online.
    /// </summary>
    internal static class ModInspect
    {
        internal enum Phase { Idle, Detail, Download, Copy, Done, Failed }
        internal static Phase State { get; private set; } = Phase.Idle;
        internal static string Id { get; private set; } = "";
        internal static string Title { get; private set; } = "";
        internal static DownloadJob? Job { get; private set; }
        internal static string ErrorDe { get; private set; } = "";

        /// <summary>True while the detail lookup, the download or the copy is running.</summary>
        internal static bool Busy => State == Phase.Detail || State == Phase.Download || State == Phase.Copy;

        /// <summary>Moderation copies live under maps/_mod.</summary>
        internal const string ModDir = "_mod";
        internal static string Root => Path.Combine(MapStore.MapsRoot, ModDir);

        /// <summary>Marker in the copied map folder: records id, revision and origin of the
        /// moderation copy.</summary>
        internal const string MarkerFile = ".forge-moderation.json";

        /// <summary>True if the folder is the _mod folder itself.</summary>
        internal static bool IsModRoot(string dir)
        {
            // Trailing separators are trimmed first, because GetFileName of "maps/_mod/" would be
            // empty.
            return !string.IsNullOrEmpty(dir)
                && string.Equals(Path.GetFileName(dir.TrimEnd('\\', '/')),
                                  ModDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Moderation row "Im Editor oeffnen": looks the map up, downloads it, copies it
        /// to maps/_mod/{id} and starts the editor flight. done(ok, textDe, textEn) reports
        /// the result, possibly asynchronously.</summary>
        internal static void Open(string id, Action<bool, string, string> done)
        {
            id = (id ?? "").Trim();
            if (!OnlineConfig.IsEnabled || OnlineRunner.Instance == null)
            { done?.Invoke(false, "Online ist aus.", "Online is off."); return; }
            if (!Moderation.Unlocked)
            { done?.Invoke(false, "Erst die Moderation entsperren.", "Unlock moderation first."); return; }
            // The id becomes a folder name under maps/_mod, so path separators, invalid characters
            // and ".." are rejected before any path is built from it.
            if (id.Length == 0 || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.Contains(".."))
            { done?.Invoke(false, "Ungültige Karten-Id.", "Invalid map id."); return; }
            // Only one open runs at a time because Id, Title, Job and State are shared static
            // fields that a second run would overwrite.
            if (Busy)
            {
                done?.Invoke(false, "„" + Id + "“ wird gerade geöffnet – bitte warten.",
                    "“" + Id + "” is being opened – please wait.");
                return;
            }
            if (ForgeLoad.Busy)
            {
                done?.Invoke(false, "Gerade wird eine Karte aufgebaut – danach noch einmal.",
                    "A map is being built right now – try again afterwards.");
                return;
            }

            // All shared state is reset before the coroutine starts, so the moderation list never
            // shows the title, job or error of a previous attempt.
            Id = id; Title = id; ErrorDe = ""; Job = null;
            // Moderation.Version is bumped on every phase change so views that compare against it
            // redraw.
            State = Phase.Detail; Moderation.Version++;
            Plugin.Log.LogInfo($"[Forge/Mod] Im Editor öffnen: '{id}' wird geladen.");
            OnlineRunner.Run(Run(id, done));
        }

        private static IEnumerator Run(string id, Action<bool, string, string> done)
        {
            JObject? d = null;
            ApiError? err = null;
            yield return PmfApi.Get<JObject>("/maps/" + Uri.EscapeDataString(id),
                v => d = v, e => err = e, true);
            if (d == null)
            {
                if (Moderation.TokenRejected(err))
                { Fail("Die Freischaltung ist abgelaufen – bitte erneut entsperren.",
                       "The unlock has expired – please unlock again."); yield break; }
                if (err?.Status == 404)
                { Fail($"„{id}“ gibt es online nicht (oder es ist entfernt).",
                       $"“{id}” doesn’t exist online (or was removed)."); yield break; }
                Moderation.Describe(err, out var ed, out var en);
                Fail("Karte nicht gefunden: " + ed, "Map not found: " + en); yield break;
            }

            OnlineCatalog.Remote detail = OnlineCatalog.FromDetail(d, "map");
            Title = detail.Title.Length > 0 ? detail.Title : id;
            // A revision of zero or below, or a missing hash, means there is no package to fetch,
            // so the download is not attempted.
            if (detail.Rev <= 0 || string.IsNullOrEmpty(detail.Sha256))
            { Fail("Die Karte hat keine herunterladbare Revision.",
                   "The map has no downloadable revision."); yield break; }

            State = Phase.Download; Moderation.Version++;
            // Job is published before the null check, so Describe can report progress as soon as
            // the download runs.
            var job = Job = MapDownloader.Ensure(detail.ToRef());
            if (job == null)
            { Fail("Download konnte nicht starten.", "Download could not start."); yield break; }
            while (!job.Finished) yield return null;

            // A job that ends as Done but without an installed folder counts as a failure too,
            // since there would be nothing to copy.
            if (job.State != JobState.Done || string.IsNullOrEmpty(job.InstalledDir))
            {
                string txt = job.Progress.ErrorText();
                // The progress error text is preferred and the job's own error is the fallback
                // when it is empty.
                if (string.IsNullOrEmpty(txt)) txt = job.Error;
                Fail("Download fehlgeschlagen: " + txt, "Download failed: " + txt);
                yield break;
            }

            string target = Path.Combine(Root, id);
            // The copy must not be replaced while it is loaded outside the airport and main menu.
            if (SameDir(RuntimeGenerator.ActiveMapDir, target) && !AirportLayout.InAirport && !MainMenuLobby.InMainMenu)
            { Fail("Diese Moderations-Kopie ist gerade geladen – erst zurück zum Flughafen.",
                   "This moderation copy is loaded right now – go back to the airport first."); yield break; }

            State = Phase.Copy; Moderation.Version++;
            var source = job.InstalledDir!;
            string? copyError = null;
            var marker = new JObject
            {
                ["id"] = id,
                ["title"] = detail.Title,
                ["rev"] = detail.Rev,
                ["pkg"] = detail.Sha256,
                ["owner"] = detail.AuthorId,
                ["ownerName"] = detail.Author,
                ["visibility"] = detail.Visibility,
                ["modPrivate"] = detail.ModPrivate,
                ["copiedAt"] = DateTime.UtcNow.ToString("o"),
                ["note"] = "Moderations-Kopie: Änderungen bleiben lokal, online ändert sich nichts.",
            };
            // The recursive copy runs on a worker thread so the coroutine can keep yielding
            // frames; the exception is caught inside because the task is only polled, never
            // awaited.
            var worker = Task.Run(() =>
            {
                try { CopyFresh(source, target, marker); }
                catch (Exception e) { copyError = e.Message; }
            });
            while (!worker.IsCompleted) yield return null;
            // copyError is read only after the task has completed, so the write inside the task
            // has finished.
            if (copyError != null)
            { Fail("Kopieren fehlgeschlagen: " + copyError, "Copy failed: " + copyError); yield break; }

            string b = "_mod/" + id;
            State = Phase.Done; Moderation.Version++;
            Plugin.Log.LogInfo($"[Forge/Mod] Im Editor öffnen: '{id}' Rev {detail.Rev} " +
                $"({detail.Visibility}{(detail.ModPrivate ? ", von der Moderation privat" : "")}) liegt als Kopie " +
                $"unter {target} – Abflug im Editor-Modus.");
            // Done is already set when the flight is started, so a refused start switches the
            // state to Failed afterwards.
            if (!WorkshopPanel.StartFlight(b, "edit", out string why))
            { Fail("Editor nicht gestartet: " + why, "Editor not started: " + why); yield break; }
            done?.Invoke(true,
                "„" + Title + "“ wird im Editor geöffnet (Kopie unter maps/_mod – Änderungen bleiben lokal).",
                "Opening “" + Title + "” in the editor (copy under maps/_mod – changes stay local).");

            // Every failure path goes through this local function, which sets Failed, records the
            // German text, logs it and reports once through done.
            void Fail(string de, string en)
            {
                State = Phase.Failed; ErrorDe = de;
                Moderation.Version++;
                Plugin.Log.LogWarning($"[Forge/Mod] Im Editor öffnen '{id}': {de}");
                done?.Invoke(false, de, en);
            }
        }

        // Copies into a fresh folder first and only then replaces the previous copy.
        private static void CopyFresh(string source, string target, JObject marker)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            string fresh = target + ".neu";
            // A leftover ".neu" folder from an earlier failed attempt is removed first so its
            // stale files cannot mix into the new copy.
            if (Directory.Exists(fresh)) Directory.Delete(fresh, true);
            CopyDir(source, fresh);
            // The online marker goes, so the copy is not taken for a normal download.
            TryDelete(Path.Combine(fresh, ".forge-online.json"));
            // The marker is written without a byte order mark.
            File.WriteAllText(Path.Combine(fresh, MarkerFile),
                marker.ToString(Formatting.Indented), new System.Text.UTF8Encoding(false));
            // The old copy is deleted only after the fresh folder is fully written, so a failed
            // copy or marker write leaves the previous copy in place. The delete and the move are
            // two steps, so a failure between them leaves only the ".neu" folder.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(fresh, target);
        }
        private static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            // Existing files are overwritten, but the target is always a freshly emptied folder
            // here.
            foreach (var f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (var d in Directory.GetDirectories(from))
                CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }
        private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }
        private static bool SameDir(string a, string b)
        {
            // An empty path never matches, and a path GetFullPath cannot resolve counts as
            // different rather than throwing.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try
            {
                // Both sides are made absolute and stripped of trailing separators, and compared
                // case-insensitively, so "maps/_mod/x/" and "maps\_mod\x" match.
                return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                                     Path.GetFullPath(b).TrimEnd('\\', '/'),
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        internal static string StepDe => State switch
        {
            Phase.Detail => "Suche die Karte …",
            Phase.Download => "Lade herunter …",
            Phase.Copy => "Kopiere für den Editor …",
            Phase.Done => "Geöffnet.",
            Phase.Failed => ErrorDe,
            _ => ""
        };
        /// <summary>
        /// Unlike StepDe, a failure shows only a fixed hint here, because the error text is kept in
        /// German only.
        /// </summary>
        internal static string StepEn => State switch
        {
            Phase.Detail => "Looking up the map …",
            Phase.Download => "Downloading …",
            Phase.Copy => "Copying for the editor …",
            Phase.Done => "Opened.",
            Phase.Failed => "Failed (see log).",
            _ => ""
        };

        /// <summary>State for diagnostics; progress only while a download is running.</summary>
        internal static JObject Describe() => new JObject
        {
            ["state"] = State.ToString().ToLowerInvariant(),
            ["id"] = Id,
            ["title"] = Title,
            ["error"] = ErrorDe,
            ["progress"] = Job == null || Job.Finished ? (double?)null : Math.Round(Job.Fraction01, 3),
            ["root"] = Root,
        };
    }
}
