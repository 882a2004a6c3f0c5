/*
 * Shares one placement recording from the host to every guest through the online lobby service.
 * The host's HostAfterBuild writes the finished cache bytes to a temp file and starts the Upload
 * coroutine through OnlineRunner. Only after a successful upload does Upload write "sha:key" into
 * the room property pmf.scr. A guest first asks GuestShouldFetch, then runs GuestFetch, which
 * polls the lobby's scatter endpoint until metadata matching the room's map and seed appears or 20
 * s pass. It then reuses a shipped file with the same hash or downloads, verifies and stores one,
 * and hands the parsed file or null to its callback. LastResult holds a short status of the latest
 * step on either side.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Online;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Networking;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LorviNex.Net
{
    /// <summary>
    /// Die Platzierungs‑Aufzeichnung teilen: Der Host baut einmal und <b>zeichnet auf</b>
    /// (<see cref="Build.ScatterCache"/>), legt die Datei
    /// auf den Server und bindet ihren Hash an den Raum. Jeder Gast lädt <b>diese eine</b>
    /// Datei und spielt sie ab.
    /// </summary>
    internal static class ScatterShare
    {
        /// <summary>Wie lange ein Gast auf die Aufzeichnung des Hosts wartet.</summary>
        internal const float GuestWaitSeconds = 20f;
        /// <summary>Größte Aufzeichnung, die geteilt oder angenommen wird.</summary>
        internal const int MaxBytes = 8 * 1024 * 1024;
        /// <summary>So viele der jüngsten Host‑Aufzeichnungen bleiben lokal liegen.</summary>
        private const int HostKeep = 3;

        /// <summary>
        /// Status text only; the host and guest paths overwrite it at each outcome.
        /// </summary>
        internal static string LastResult { get; private set; } = "";

        // ══ Host ═════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Die gerade gebaute Aufzeichnung hochladen und ihren Hash samt Schlüssel als
        /// <c>pmf.scr</c> in den Raum legen (nur der Host im Mehrspieler).
        /// </summary>
        internal static void HostAfterBuild(ScatterCacheSession cache)
        {
            // Any exception in the host path is only logged as a warning, so the build that called
            // this is never interrupted.
            try
            {
                // Returns without touching LastResult unless there is a cache, a multiplayer
                // flight, and this client is master.
                if (cache == null || !ScatterCache.MultiplayerFlight || !PhotonNetwork.IsMasterClient) return;

                var lid = LobbyRegistry.LobbyId;
                if (string.IsNullOrEmpty(lid))
                {
                    LastResult = "Host: keine Lobby angemeldet – Aufzeichnung nicht geteilt";
                    Plugin.Log.LogInfo(
                        "[Forge/Net] Platzierungs-Aufzeichnung nicht geteilt: keine Lobby beim Server angemeldet "
                        + "(Gäste suchen notfalls selbst).");
                    return;
                }

                var bytes = cache.EffectiveBytes(out var note);
                // Fewer than 8 bytes counts as nothing to share. A guest also rejects anything
                // under 8 bytes, because it needs the 4-byte "PMFC" header.
                if (bytes == null || bytes.Length < 8)
                {
                    LastResult = "Host: nichts zu teilen";
                    Plugin.Trace("[Forge/Net] Platzierungs-Aufzeichnung: nichts zu teilen (keine Flächen oder Aufbau mit Ausnahme).");
                    return;
                }
                // The cap is 8 MiB (8,388,608 bytes), the same limit the guest applies to the
                // downloaded data.
                if (bytes.Length > MaxBytes)
                {
                    LastResult = $"Host: Aufzeichnung zu groß ({bytes.Length} B)";
                    Plugin.Log.LogWarning(
                        $"[Forge/Net] Platzierungs-Aufzeichnung zu groß zum Teilen ({bytes.Length / 1024} KB > {MaxBytes / 1024 / 1024} MB).");
                    return;
                }

                var sha = Sha256(bytes);

                // The temp name uses the first 16 hex digits of the hash, so sharing identical
                // bytes again reuses the same temp path.
                var tmp = Path.Combine(Path.GetTempPath(), "pmf-scatter-" + sha.Substring(0, 16) + ".pmfc");
                File.WriteAllBytes(tmp, bytes);

                var room = SessionState.Room;
                // KS, E and ChainResult are formatted as 16-digit lowercase hex; for example, KS
                // 0x1A becomes "000000000000001a". The seed sent is the reroll seed when it is
                // non-zero, otherwise the room seed, which is the same choice the guest compares
                // against. The cid is appended only when it has 64 characters.
                var key = $"{cache.KS:x16}:{cache.E:x16}:{cache.ChainResult:x16}";
                var query = $"?ks={cache.KS:x16}&e={cache.E:x16}&rn={cache.ChainResult:x16}" +
                            $"&seed={(room.Reroll != 0 ? room.Reroll : room.Seed)}" +
                            (room.Cid.Length == 64 ? $"&cid={room.Cid}" : "");
                Plugin.Log.LogInfo(
                    $"[Forge/Net] Platzierungs-Aufzeichnung wird geteilt: {note}, {bytes.Length / 1024} KB, sha {sha.Substring(0, 12)}…,"
                    + $" Schlüssel {key}.");

                // A null from OnlineRunner.Run is treated as the coroutine not starting, so the
                // temp file is removed here. Otherwise Upload owns the file and deletes it.
                if (OnlineRunner.Run(Upload(lid, query, tmp, sha, sha + ":" + key)) == null)
                {
                    LastResult = "Host: Online-Dienst nicht bereit";
                    TryDelete(tmp);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Forge/Net] Platzierungs-Aufzeichnung teilen: " + ex.Message);
            }
        }

        /// <summary>
        /// Waits for PmfApi.Upload, whose callbacks store either the server's metadata or the error
        /// in locals that are checked after the yield.
        /// </summary>
        private static IEnumerator Upload(string lid, string query, string tmp, string sha, string value)
        {
            Meta got = null;
            ApiError err = null;
            yield return PmfApi.Upload<Meta>($"/lobbies/{Uri.EscapeDataString(lid)}/scatter{query}", tmp, null, null,
                m => { got = m; },
                e => { err = e; });

            // The temp file is deleted before the outcome is checked, so it is removed after both
            // success and failure.
            TryDelete(tmp);
            if (err != null)
            {
                LastResult = "Host: Hochladen fehlgeschlagen – " + err;
                Plugin.Log.LogWarning(
                    $"[Forge/Net] Platzierungs-Aufzeichnung nicht hochgeladen: {err} – Gäste mit unbrauchbarer eigener Aufzeichnung suchen selbst.");
                yield break;
            }

            // A differing server hash is only logged. pmf.scr is still set from the locally
            // computed hash.
            if (got != null && !string.IsNullOrEmpty(got.Sha256) && !string.Equals(got.Sha256, sha, StringComparison.OrdinalIgnoreCase))
                Plugin.Log.LogWarning(
                    $"[Forge/Net] Server meldet eine andere Prüfsumme ({got.Sha256.Substring(0, Math.Min(12, got.Sha256.Length))}… statt {sha.Substring(0, 12)}…).");

            var done = false;
            try
            {
                // InRoom and master are checked again because the upload spans frames and the room
                // state can change meanwhile.
                done = PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && SessionState.SetRoom(
                    new Hashtable { { "pmf.scr", value } }, null, "Platzierungs-Aufzeichnung geteilt");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Forge/Net] pmf.scr setzen: " + ex.Message);
            }
            // LastResult reports "geteilt" whether or not pmf.scr was set; only the log line shows
            // that.
            LastResult = "Host: geteilt " + value;
            Plugin.Log.LogInfo(
                $"[Forge/Net] Platzierungs-Aufzeichnung auf dem Server (sha {sha.Substring(0, 12)}…)"
                + (done ? ", pmf.scr gesetzt" : "") + ".");
        }

        // ══ Gast ═════════════════════════════════════════════════════════════════════

        /// <summary>Will dieser Client die Aufzeichnung des Hosts holen?</summary>
        internal static bool GuestShouldFetch(out string why)
        {
            why = null;
            try
            {
                // Conditions are tested in this order, and the first failing one sets why: not a
                // multiplayer guest, online disabled, no lobby id, then no access. An exception
                // also returns false, with its message as the reason.
                if (!ScatterCache.MultiplayerFlight || PhotonNetwork.IsMasterClient) { why = "kein Mehrspieler-Gast"; return false; }
                if (!OnlineConfig.IsEnabled) { why = "Online ist ausgeschaltet"; return false; }
                var r = SessionState.Room;
                if (r == null || r.Lid.Length == 0) { why = "Raum ohne Lobby beim Server (pmf.lid)"; return false; }
                // Either a valid session or the room's grant is enough, matching Request, which
                // prepares by session validity and sends the grant as a header.
                if (!PmfSession.Valid && r.Grant.Length == 0) { why = "weder Sitzung noch Lobby-Freigabe"; return false; }

                return true;
            }
            catch (Exception ex) { why = ex.Message; return false; }
        }

        /// <summary>
        /// Die Aufzeichnung des Hosts holen. <paramref name="done"/> erhält sie
        /// oder <c>null</c> (der Gast sucht dann selbst). Wartet bis zu
        /// <see cref="GuestWaitSeconds"/> darauf, dass der Host hochgeladen hat.
        /// </summary>
        internal static IEnumerator GuestFetch(PeakMap map, string mapDir,
            Action<ScatterCache.CacheFile> done)
        {
            // The lobby id and cid are copied once at entry and used for every poll and for the
            // download.
            var room = SessionState.Room;
            string lid = room.Lid;
            string cid = room.Cid;
            float start = Time.realtimeSinceStartup;
            float deadline = start + GuestWaitSeconds;
            ForgeLoad.Step(Loc.Tr("Lade die Aufzeichnung des Hosts …", "Loading the host's recording …"), 0f);
            Plugin.Log.LogInfo(
                $"[Forge/Net] Warte auf die Platzierungs-Aufzeichnung des Hosts (Lobby {lid}, höchstens {GuestWaitSeconds:0} s"
                + (room.Scr.Length > 0 ? ", pmf.scr " + room.Scr.Substring(0, Math.Min(12, room.Scr.Length)) + "…" : "") + ").");

            Meta meta = null;
            string fail = null;
            int polls = 0;
            // The loop ends when metadata is accepted, a final failure is set, or the 20 s
            // deadline passes.
            while (meta == null && fail == null && Time.realtimeSinceStartup < deadline)
            {
                long status = 0;
                string body = null;
                yield return Request($"/lobbies/{Uri.EscapeDataString(lid)}/scatter", deadline,
                    (st, txt, _) => { status = st; body = txt; });

                // A response without a 64-hex Sha256 is a final failure. A cid or seed mismatch
                // only clears meta and keeps polling. Seed example: with Reroll 0 and Seed 42,
                // metadata without a seed or with 42 is accepted, but 7 is not. With Reroll 99,
                // metadata without a seed is rejected, because null is not equal to 99.
                if (status == 200)
                {
                    try { meta = JsonConvert.DeserializeObject<Meta>(body ?? ""); } catch { meta = null; }
                    if (meta == null || !IsSha(meta.Sha256)) { meta = null; fail = "Antwort des Servers unlesbar"; }
                    else if (cid.Length == 64 && IsSha(meta.Cid)
                        && !string.Equals(meta.Cid, cid, StringComparison.OrdinalIgnoreCase))
                        meta = null; // Aufzeichnung zu einer anderen Karte: weiter warten
                    else if ((room.Reroll != 0 || meta.Seed.HasValue) && meta.Seed != (room.Reroll != 0 ? room.Reroll : room.Seed))
                        meta = null; // Aufzeichnung zu einem anderen Seed: weiter warten
                }
                else if (status == 404 && (body ?? "").Contains("lobby_expired"))
                    fail = "Lobby beim Server abgelaufen";
                else if (status == 401 || status == 403)
                    fail = $"keine Berechtigung (HTTP {status})";
                else if (status != 404 && status != 0 && status != 429 && status < 500)
                    fail = $"HTTP {status}";

                if (meta == null && fail == null)
                {
                    // Pauses about 1.5 s between polls without passing the deadline. Progress is
                    // elapsed time over 20 s; for example, 5 s in gives 0.25.
                    float until = Time.realtimeSinceStartup + 1.5f;
                    ForgeLoad.Step(Loc.Tr($"Lade die Aufzeichnung des Hosts … ({Mathf.CeilToInt(deadline - Time.realtimeSinceStartup)} s)", $"Loading the host's recording … ({Mathf.CeilToInt(deadline - Time.realtimeSinceStartup)} s)"),
                        Mathf.Clamp01((Time.realtimeSinceStartup - start) / GuestWaitSeconds));
                    while (Time.realtimeSinceStartup < until && Time.realtimeSinceStartup < deadline) yield return null;
                }
                polls++;
            }

            if (meta == null)
            {
                // A recorded failure reason takes precedence. Otherwise the timeout message
                // reports elapsed seconds and the poll count.
                Finish(null, fail ?? $"Zeitüberschreitung nach {Time.realtimeSinceStartup - start:0.0} s ({polls} Anfragen) – der Host hat noch nichts hochgeladen", done);
                yield break;
            }

            // 1) Die mitgelieferte Datei nehmen, wenn ihr Hash dem des Hosts gleicht.
            string path = null, how = null;
            string own = ScatterCache.ShippedPath(mapDir);
            try
            {
                // The server hash is lowercased because Sha256 returns lowercase hex. Any read
                // error leaves path null, so the file is downloaded instead.
                if (own != null && File.Exists(own) && Sha256(File.ReadAllBytes(own)) == meta.Sha256.ToLowerInvariant())
                { path = own; how = "eigene mitgelieferte Datei (gleich)"; }
            }
            catch { path = null; }

            // 2) Herunterladen, prüfen und lokal ablegen (Dateiname aus der Prüfsumme).
            if (path == null)
            {
                long status = 0;
                byte[] data = null;
                ForgeLoad.Step(Loc.Tr("Lade die Aufzeichnung des Hosts …", "Loading the host's recording …"), 0.9f);
                // The download may run 30 s past the polling deadline, since polling may have used
                // up all 20 s.
                yield return Request($"/lobbies/{Uri.EscapeDataString(lid)}/scatter/{meta.Sha256.ToLowerInvariant()}",
                    deadline + 30f, (st, _, bytes) => { status = st; data = bytes; });

                if (status != 200 || data == null) { Finish(null, $"Download fehlgeschlagen (HTTP {status})", done); yield break; }
                // Checks run in order: size and hash first, then length and "PMFC" magic. Any
                // failure hands null to the callback.
                if (data.Length > MaxBytes || Sha256(data) != meta.Sha256.ToLowerInvariant())
                { Finish(null, "Prüfsumme oder Größe falsch", done); yield break; }
                if (data.Length < 8 || System.Text.Encoding.ASCII.GetString(data, 0, 4) != "PMFC")
                { Finish(null, "keine Platzierungs-Aufzeichnung (PMFC)", done); yield break; }

                try
                {
                    var dir = Path.Combine(ScatterCache.LocalDir(map), "host");
                    Directory.CreateDirectory(dir);
                    // Data goes to a ".tmp" file first and is then moved, so a partial write never
                    // carries the final name. An existing target is deleted first because
                    // File.Move does not overwrite.
                    path = Path.Combine(dir, meta.Sha256.Substring(0, 16).ToLowerInvariant() + ".pmfc");
                    var part = path + ".tmp";
                    File.WriteAllBytes(part, data);
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(part, path);
                    // Nur die jüngsten Aufzeichnungen behalten.
                    foreach (var old in new DirectoryInfo(dir).GetFiles("*.pmfc").OrderByDescending(f => f.LastWriteTimeUtc).Skip(HostKeep))
                    {
                        // A file that cannot be deleted is skipped, and the rest of the cleanup
                        // continues.
                        try { old.Delete(); } catch { }
                    }
                    how = $"vom Server ({data.Length / 1024} KB)";
                }
                catch (Exception ex) { Finish(null, "Speichern fehlgeschlagen: " + ex.Message, done); yield break; }
            }

            // 3) Einlesen und abspielen lassen.
            var file = ScatterCache.Read(path, out var got);
            // A file that passed every check but does not parse still ends with null, and the
            // guest searches itself.
            if (file == null)
            {
                Finish(null, "Aufzeichnung unbrauchbar: " + (got ?? "?"), done);
                yield break;
            }
            LastResult = "Gast: Aufzeichnung des Hosts " + meta.Sha256.Substring(0, 12) + "… – " + how;
            Plugin.Log.LogInfo(
                $"[Forge/Net] Platzierungs-Aufzeichnung des Hosts nach {Time.realtimeSinceStartup - start:0.0} s: {how}, sha {meta.Sha256.Substring(0, 12)}…, "
                + $"{file.Areas.Count} Flächen, KS {file.KS:x16}, E {file.E:x16}, R {file.R:x16} – wird abgespielt (Host-Vorgabe).");
            // The success path bypasses Finish, so LastResult names the source and the callback
            // receives the parsed file.
            done?.Invoke(file);
        }

        /// <summary>
        /// Every guest failure path calls this with null. It logs that placement is searched
        /// locally and then passes the file on.
        /// </summary>
        private static void Finish(ScatterCache.CacheFile file, string why, Action<ScatterCache.CacheFile> done)
        {
            LastResult = "Gast: nicht geladen – " + why;
            Plugin.Log.LogWarning(
                $"[Forge/Net] Platzierungs-Aufzeichnung des Hosts nicht geladen: {why}. Die Flächen werden hier gesucht – die Welt kann von der des Hosts abweichen.");
            done?.Invoke(file);
        }

        // ══ Hilfen ═══════════════════════════════════════════════════════════════════

        private static IEnumerator Request(string path, float deadline, Action<long, string, byte[]> done)
        {
            // Sends a GET to the service and reports status, text and bytes through done, which is
            // invoked once on each path. Status 0 means the request could not be created, timed
            // out or was aborted.
            UnityWebRequest req = null;
            string creation = null;
            try
            {
                req = new UnityWebRequest(PmfApi.Url(path), UnityWebRequest.kHttpVerbGET);
                req.downloadHandler = new DownloadHandlerBuffer();
                // The timeout in seconds is the remaining time plus 1, with a minimum of 5. For
                // example, 12.3 s left gives 13 + 1 = 14, and 2 s left gives 3, raised to 5.
                req.timeout = Mathf.Max(5, Mathf.CeilToInt(deadline - Time.realtimeSinceStartup) + 1);
                PmfApi.Prepare(req, PmfSession.Valid);
                var grant = SessionState.Room?.Grant ?? "";
                // The grant header is added whenever the room has a grant, whether or not a
                // session is valid.
                if (grant.Length > 0) req.SetRequestHeader("X-Map-Grant", grant);
                req.SendWebRequest();
            }
            catch (Exception ex) { creation = ex.Message; }
            if (creation != null)
            {
                req?.Dispose();
                done(0, creation, null);
                yield break;
            }

            while (!req.isDone && Time.realtimeSinceStartup < deadline + 2f) yield return null;

            long status = 0;
            string text = null;
            byte[] bytes = null;
            try
            {
                // An unfinished request is aborted and leaves status 0, which GuestFetch treats as
                // a reason to poll again.
                if (!req.isDone) { req.Abort(); }
                else
                {
                    status = req.responseCode;
                    bytes = req.downloadHandler?.data;
                    // Text is decoded only for bodies under 64 KiB. Larger bodies, such as
                    // recordings, are passed on as bytes with null text.
                    text = bytes != null && bytes.Length < 65536 ? System.Text.Encoding.UTF8.GetString(bytes) : null;
                }
            }
            catch (Exception ex) { text = ex.Message; }
            finally { req.Dispose(); }
            done(status, text, bytes);
        }

        /// <summary>
        /// Accepts exactly 64 hex digits in either case.
        /// </summary>
        private static bool IsSha(string s) => s != null && s.Length == 64 && s.All(Uri.IsHexDigit);

        /// <summary>
        /// Returns the hash as 64 lowercase hex characters; callers lowercase server-supplied
        /// hashes before comparing.
        /// </summary>
        private static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(data);
                var sb = new System.Text.StringBuilder(64);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Ignores a missing file and any error while deleting.
        /// </summary>
        private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

        /// <summary>Antwort des Servers zu einer Aufzeichnung.</summary>
        private sealed class Meta
        {
            /// <summary>
            /// Seed is nullable so that metadata without a seed can be told apart from seed 0 in
            /// the guest's seed check.
            /// </summary>
            public string Sha256 = "";
            public long Size;
            public string Cid = "";
            public string Ks = "";
            public string E = "";
            public string Rn = "";
            public int? Seed;
        }
    }
}
