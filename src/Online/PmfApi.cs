/*
 * Runs HTTP calls to a workshop server as Unity coroutines and hands results back only through
 * callbacks. JSON calls pass from Get or Send into Call, which builds a UnityWebRequest, adds
 * shared headers through Prepare, turns the outcome into a Raw with ToRaw and asks RetryDelay
 * whether to repeat; Finish then parses the body into the caller's type. Download and Upload run
 * their own per-frame polling loops so they can count bytes into a TransferProgress, notice
 * stalls, honour cancellation and resume or restart. Session calls wait for PmfSession.Ensure
 * first and renew the session once after a 401 session error. Describe turns error codes into
 * German and English texts for the UI and for retry step messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using LorviNex.Net;
using UnityEngine;
using UnityEngine.Networking;

namespace LorviNex.Online
{
    // UnityWebRequest client for the workshop server.
    //   Download: "<target>.part" is resumed with a Range request, checked against the
    //     expected size and SHA-256 and only then moved onto the target; the
    //     TransferProgress counter is corrected whenever bytes are dropped again.
    //   Retries (up to MaxRetries + 1 attempts):
    //     * timeout / offline / 502 / 503 / 504 → backoff 1, 2, 4 s, idempotent verbs only;
    //     * 429 rate_limited → once, if Retry-After is at most 15 s;
    //     * 401 session_expired / session_required → session renewed once.
    //   A transfer whose byte count stops moving for the stall time is aborted as a timeout.
    internal static class PmfApi
    {
        /// <summary>
        /// Retry budget shared by every kind of repeat: RetryDelay refuses once attempt reaches 3,
        /// so there are at most 4 tries. In Download and Upload a session renewal, a restart or a
        /// bad-size/hash retry also increments attempt and uses up this budget.
        /// </summary>
        private const int MaxRetries = 3;
        /// <summary>
        /// Floor for the stall timer. The timer used is max(30, OnlineConfig.RequestTimeout), so a
        /// RequestTimeout of 20 gives 30 s and a RequestTimeout of 60 gives 60 s.
        /// </summary>
        private const int MinStallSeconds = 30;
        /// <summary>
        /// Download size cap used only when the caller passes neither a positive expectSize nor a
        /// positive maxBytes.
        /// </summary>
        internal const long DefaultMaxDownloadBytes = 545259520L;
        /// <summary>
        /// Header name that GrantHeaders puts into the extra-header dictionary accepted by Get,
        /// Send and Download.
        /// </summary>
        internal const string GrantHeader = "X-Map-Grant";

        internal static string Url(string path)
        {
            // Plain string concatenation adds or removes no separator, so path must fit the
            // configured base URL exactly as given.
            return OnlineConfig.EffectiveBaseUrl + path;
        }

        // ----- typed convenience wrappers (JSON bodies) --------------------
        internal static IEnumerator Get<T>(string path, Action<T> ok, Action<ApiError> fail,
                                           bool session = false,
                                           IDictionary<string, string> headers = null)
        {
            // Call always reports through this callback before it ends; Finish still turns a null
            // into bad_response.
            Raw raw = null;
            // GET counts as idempotent in Call, so timeouts, offline errors and 502/503/504
            // answers are retried with backoff. Note that session defaults to false here, while
            // Send defaults to true.
            yield return Call("GET", path, null, session, headers, r => raw = r);
            Finish(raw, ok, fail);
        }

        internal static IEnumerator Send<T>(string method, string path, object body,
                                            Action<T> ok, Action<ApiError> fail,
                                            bool session = true,
                                            IDictionary<string, string> headers = null)
        {
            string json = null;
            if (body != null)
            {
                try
                {
                    // A string body is sent unchanged and is taken to be JSON already. Any other
                    // object is serialized with camelCase names and null members left out. If
                    // serialization throws, the caller gets a local bad_request and no request is
                    // made.
                    json = body is string s ? s : JsonConvert.SerializeObject(body, WriteSettings);
                }
                catch (Exception e)
                {
                    fail?.Invoke(ApiError.Local("bad_request", e.Message));
                    yield break;
                }
            }

            Raw raw = null;
            // The verb decides retry behaviour inside Call: POST is repeated only for a short 429
            // wait or a session renewal, never for transient network failures.
            yield return Call(method, path, json, session, headers, r => raw = r);
            Finish(raw, ok, fail);
        }

        // File download with retry/resume. TransferProgress gets every newly counted byte;
        // onBytes gets (bytes so far, bytes per second). expectSize > 0 is both the size
        // check and the abort limit, otherwise maxBytes or DefaultMaxDownloadBytes.
        internal static IEnumerator Download(string path, string target, string expectSha256,
                                             TransferProgress progress, Func<bool> cancel,
                                             Action ok, Action<ApiError> fail,
                                             bool session = false,
                                             Action<long, double> onBytes = null,
                                             long expectSize = 0, long maxBytes = 0,
                                             IDictionary<string, string> headers = null)
        {
            // The partial file sits next to the target and survives between calls. When a hash is
            // given, a later Download of the same target resumes it.
            string part = target + ".part";
            // Example: expectSize 1000 with maxBytes 5000 gives a limit of 1000. With expectSize 0
            // and maxBytes 5000 the limit is 5000. With both at 0 the limit is
            // DefaultMaxDownloadBytes.
            long limit = expectSize > 0 ? expectSize
                        : maxBytes > 0 ? maxBytes
                        : DefaultMaxDownloadBytes;
            // Without an expected hash a leftover part cannot be verified, so it is
            // dropped; with a hash it is resumed and checked at the end.
            if (string.IsNullOrEmpty(expectSha256)) TryDelete(part);
            // Creates the target's folder up front; a relative target resolves against the
            // process's current directory through GetFullPath.
            try { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))); }
            catch (Exception e) { fail?.Invoke(ApiError.Local("io_error", e.Message)); yield break; }

            // Stage messages overlay the caller's step text and put it back afterwards.
            string stepDe = progress?.StepDe, stepEn = progress?.StepEn;
            void SetStep(string de, string en) => progress?.SetStep(de, en);
            // ResetStep puts back the step text that was captured before the loop. It runs on the
            // first body bytes of each request and before the exits that follow inside the loop,
            // so retry messages do not stay on screen.
            void ResetStep() { if (progress != null) progress.SetStep(stepDe, stepEn); }

            // Example: a first pass that finds 400 bytes in the part file adds 400 to progress and
            // sets counted to 400. Later passes add only the difference to counted, so no byte is
            // counted twice.
            long counted = 0;          // bytes already added to `progress` (this file)
            bool restart = false;      // drop `part` at the next loop top
            // Shared by the size and the hash check: one bad file in total earns one fresh
            // download, and a second bad file fails.
            bool badRetried = false;   // one retry after a wrong size or hash
            // Limits session renewal to once per download, however many 401s follow.
            bool reauthed = false;
            int attempt = 0;
            // Created once outside the loop, so the smoothed speed carries over from one attempt
            // to the next.
            var meter = new SpeedMeter();

            while (true)
            {
                if (session)
                {
                    bool sok = false;
                    // Runs on every pass, so after PmfSession.Invalidate the next pass asks for a
                    // fresh token before the request is built.
                    yield return PmfSession.Ensure(v => sok = v);
                    if (!sok) { ResetStep(); fail?.Invoke(PmfSession.LastError ?? ApiError.Local("session_failed", "")); yield break; }
                }

                if (restart) { TryDelete(part); restart = false; }
                long startAt = 0;
                // The resume offset is the current length of the part file. If the file is missing
                // or cannot be read, the download starts from byte 0.
                try { if (File.Exists(part)) startAt = new FileInfo(part).Length; } catch { startAt = 0; }
                // A part file already longer than the limit cannot become a valid result, so it is
                // thrown away.
                if (startAt > limit) { TryDelete(part); startAt = 0; }
                // Adjusts progress by the difference between what is on disk and what was counted.
                // After a restart deletes a 700-byte part, startAt is 0 and counted is 700, so 700
                // bytes are taken back.
                progress?.Add(startAt - counted);   // previous attempt's (resumed) bytes count again
                counted = startAt;

                bool canceled = false, stalled = false, tooBig = false;
                Raw raw;
                using (var req = new UnityWebRequest(Url(path), UnityWebRequest.kHttpVerbGET))
                {
                    // Appends to the part file when resuming. Because removeFileOnAbort is false,
                    // the bytes written so far stay on disk after Abort, so a cancel or stall
                    // leaves a part that can be resumed.
                    req.downloadHandler = new DownloadHandlerFile(part, startAt > 0) { removeFileOnAbort = false };
                    // Unlike Call, this sets no req.timeout. The stall check in the polling loop
                    // below ends a transfer that hangs.
                    Prepare(req, session);
                    if (headers != null)
                        foreach (var kv in headers)
                            req.SetRequestHeader(kv.Key, kv.Value);
                    // Open-ended byte range starting right after the bytes already on disk.
                    if (startAt > 0) req.SetRequestHeader("Range", "bytes=" + startAt + "-");
                    var op = req.SendWebRequest();

                    float lastMove = Time.realtimeSinceStartup;
                    long totalBytes = 0;               // bytes of this request
                    bool contentWasReported = false;   // first response headers already inspected?
                    // Example: with RequestTimeout 45 the transfer is aborted after 45 s without a
                    // new byte. With 10 it waits 30 s.
                    int stallSec = Math.Max(MinStallSeconds, OnlineConfig.RequestTimeout);

                    while (!op.isDone)
                    {
                        // Cancellation is polled once per frame. The aborted request never reaches
                        // ToRaw.
                        if (cancel != null && cancel()) { canceled = true; req.Abort(); break; }

                        // Abort as soon as the headers announce more than the limit.
                        if (!contentWasReported && req.responseCode > 0)
                        {
                            // The headers are checked only once, in the first frame that shows a
                            // response code.
                            contentWasReported = true;
                            if (req.responseCode >= 200 && req.responseCode < 300
                                && long.TryParse(req.GetResponseHeader("Content-Length"), out long contentLen))
                            {
                                // A 206 Content-Length covers only the remaining bytes, so the
                                // resume offset is added to it. Example: startAt 100,
                                // Content-Length 900, limit 950 gives 1000 > 950, so the request
                                // is aborted before the body arrives. A 200 counts from 0.
                                long firstBody = req.responseCode == 206 ? startAt : 0;
                                if (firstBody + contentLen > limit) { tooBig = true; req.Abort(); break; }
                            }
                        }

                        // downloadedBytes counts only this request, not the bytes resumed from
                        // disk.
                        long dl = (long)req.downloadedBytes;
                        if (dl != totalBytes)
                        {
                            // pos is the absolute size the part file will have, so the limit also
                            // catches a server that sends more than its Content-Length announced.
                            long pos = startAt + dl;
                            if (pos > limit) { tooBig = true; req.Abort(); break; }
                            if (totalBytes == 0) ResetStep();   // first body bytes => no longer "waiting for server"
                            // Adds only the bytes that are new since the last frame.
                            progress?.Add(pos - counted);
                            counted = pos;
                            totalBytes = dl;
                            lastMove = Time.realtimeSinceStartup;
                            // The meter gets the absolute position, so a resumed download reports
                            // its speed from the new bytes only.
                            meter.Sample(pos);
                            onBytes?.Invoke(pos, meter.Bps);
                        }
                        else if (Time.realtimeSinceStartup - lastMove > stallSec)
                        {
                            // No byte moved for stallSec seconds; the request is aborted and
                            // handled like a timeout further down.
                            stalled = true;
                            req.Abort();
                            break;
                        }
                        // Waits one frame between polls.
                        yield return null;
                    }

                    // Aborted requests produce no Raw. Otherwise readBody is false because the
                    // body went to the file handler, so Raw.Body stays empty.
                    raw = canceled || stalled || tooBig ? null : ToRaw(req, false);
                    // A 200 answer to a Range request means the whole file was appended after the
                    // existing head. This is turned into a range_ignored error so the file is
                    // truncated back to the head and downloaded fresh.
                    if (raw != null && raw.Error == null && startAt > 0 && req.responseCode == 200)
                    {
                        // The server ignored `Range` and sent the whole file.
                        raw = new Raw { Status = 200, Error = ApiError.Local("range_ignored", "") };
                    }
                }

                if (tooBig)
                {
                    Plugin.Log?.LogWarning($"[Forge/Online] Download {path} abgebrochen: größer als {limit} Bytes.");
                    // An oversize transfer is final and not retried. The part file is deleted and
                    // every byte counted for this file is taken back from progress.
                    TryDelete(part); progress?.Add(-counted);
                    ResetStep();
                    fail?.Invoke(new ApiError { Status = -1, Code = "too_large", Message = "limit " + limit });
                    yield break;
                }
                // On cancel the part file stays on disk, so a later call with an expected hash
                // resumes it.
                if (canceled) { ResetStep(); fail?.Invoke(ApiError.Local("canceled", "")); yield break; }
                // A stall becomes a status-0 timeout, which RetryDelay treats as transient and
                // retries with backoff.
                if (stalled) raw = new Raw { Status = 0, Error = new ApiError { Status = 0, Code = "timeout", Message = "stalled" } };

                // raw cannot be null here: only cancel, stall and oversize left it null, and those
                // paths have already been handled.
                if (raw.Error != null)
                {
                    // The error body went into the part file, so its code is read from there.
                    if (raw.Status == 401 && raw.Error.Code == "http_401")
                    {
                        // The error JSON was written after the valid head, so reading starts at
                        // startAt. A code such as session_expired replaces the generic http_401 so
                        // that IsSessionError can match it.
                        string bodyCode = ReadErrorCode(part, startAt);
                        if (!string.IsNullOrEmpty(bodyCode)) raw.Error.Code = bodyCode;
                    }
                    // Cuts the error body off again. With startAt 0 the part file is deleted.
                    TruncateTo(part, startAt);     // keep the valid head
                    progress?.Add(startAt - counted); counted = startAt;
                    // A 416 or an ignored Range means resuming cannot work. The next pass deletes
                    // the part and starts from byte 0 right away, without waiting.
                    if ((raw.Status == 416 || raw.Error.Code == "range_ignored") && attempt < MaxRetries)
                    {
                        SetStep("Fortsetzen nicht möglich – lade Datei neu", "Cannot resume – downloading the file again");
                        restart = true; attempt++; continue;   // drop `part` at the loop top, no backoff
                    }
                    // Invalidating the session makes PmfSession.Ensure at the loop top sign in
                    // again before the retry.
                    if (session && !reauthed && IsSessionError(raw))
                    {
                        SetStep("Sitzung abgelaufen – melde neu an", "Session expired – signing in again");
                        PmfSession.Invalidate(); reauthed = true; attempt++; continue;
                    }
                    // A download is a GET, so transient failures always get backoff: 1, 2, 4 s for
                    // attempts 0, 1, 2.
                    float delay = RetryDelay(raw, attempt, idempotent: true);
                    if (delay < 0f) { ResetStep(); fail?.Invoke(raw.Error); yield break; }
                    Plugin.Log?.LogInfo($"[Forge/Online] Download {path}: {raw.Error} – neuer Versuch in {delay:0} s.");
                    Describe(raw.Error, out string de, out string en);
                    // The text shows the number of the coming try: after the first failure
                    // (attempt 0) it reads 2/4.
                    SetStep($"Warte auf Server (Versuch {attempt + 2}/{MaxRetries + 1}, {delay:0} s): {de}",
                            $"Waiting for server (attempt {attempt + 2}/{MaxRetries + 1}, {delay:0} s): {en}");
                    // Realtime wait, so a paused or scaled game clock does not stretch the delay.
                    yield return new WaitForSecondsRealtime(delay);
                    attempt++; continue;
                }

                // An unreadable file counts as 0 bytes, which fails the size check when a size is
                // expected.
                long got = 0; try { got = new FileInfo(part).Length; } catch { }
                if (expectSize > 0 && got != expectSize)
                {
                    Plugin.Log?.LogWarning($"[Forge/Online] Größe falsch bei {path}: erwartet {expectSize}, erhalten {got}.");
                    // A wrong size makes the whole file suspect, so it is deleted and progress
                    // goes back to zero rather than to a resume point.
                    TryDelete(part); progress?.Add(-counted); counted = 0;
                    if (!badRetried)
                    {
                        badRetried = true;
                        SetStep("Größe falsch – lade Datei neu", "Size mismatch – downloading the file again");
                        // No restart flag is needed because the part file is already gone.
                        attempt++; continue;
                    }
                    ResetStep();
                    fail?.Invoke(new ApiError { Status = -1, Code = "size_mismatch", Message = got + " != " + expectSize });
                    yield break;
                }
                if (!string.IsNullOrEmpty(expectSha256))
                {
                    SetStep("Prüfe Datei (SHA-256)", "Verifying file (SHA-256)");
                    // The hash task sets these flags, and the coroutine polls hashDone once per
                    // frame.
                    string got2 = null; Exception hashEx = null; bool hashDone = false;
                    // Hashing runs off the main thread so a large file does not freeze the game.
                    Task.Run(() => { try { got2 = Sha256File(part); } catch (Exception e) { hashEx = e; } finally { hashDone = true; } });
                    while (!hashDone) yield return null;
                    // A read failure while hashing is final and not retried.
                    if (hashEx != null) { ResetStep(); fail?.Invoke(ApiError.Local("io_error", hashEx.Message)); yield break; }
                    // The hash is compared case-insensitively, so upper- and lower-case hex both
                    // match.
                    if (!string.Equals(got2, expectSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        Plugin.Log?.LogWarning($"[Forge/Online] Hash falsch bei {path}: erwartet {expectSha256}, erhalten {got2}.");
                        // counted is left as it is here. On the retry path the loop top finds no
                        // file and takes those bytes back; on the final failure they are removed
                        // just below.
                        TryDelete(part);
                        if (!badRetried)
                        {
                            badRetried = true;
                            restart = true;
                            SetStep("Prüfsumme falsch – lade Datei neu", "Checksum mismatch – downloading the file again");
                            attempt++; continue;
                        }
                        progress?.Add(-counted); ResetStep();
                        fail?.Invoke(new ApiError { Status = -1, Code = "hash_mismatch", Message = "sha256 mismatch" });
                        yield break;
                    }
                }

                ResetStep();
                try
                {
                    // The old target is deleted first because File.Move fails when the destination
                    // exists. If the move then fails, the part file stays and an io_error is
                    // reported.
                    if (File.Exists(target))
                        File.Delete(target);
                    File.Move(part, target);
                }
                catch (Exception e) { fail?.Invoke(ApiError.Local("io_error", e.Message)); yield break; }
                // ok runs only after the file has passed every check and been moved onto target.
                ok?.Invoke();
                yield break;
            }
        }

        // File upload (PUT) with retry; the upload handler reads the file and the
        // uploaded byte count drives the progress.
        internal static IEnumerator Upload<T>(string path, string file, TransferProgress progress,
                                              Func<bool> cancel, Action<T> ok, Action<ApiError> fail)
        {
            // The file must exist before the first try; it is not checked again on retries.
            if (!File.Exists(file)) { fail?.Invoke(ApiError.Local("io_error", "missing " + file)); yield break; }
            long counted = 0;
            bool reauthed = false;
            int attempt = 0;

            while (true)
            {
                // Upload always runs under a session, so every try first makes sure a token
                // exists.
                bool sok = false;
                yield return PmfSession.Ensure(v => sok = v);
                if (!sok) { fail?.Invoke(PmfSession.LastError ?? ApiError.Local("session_failed", "")); yield break; }

                // Each attempt sends the whole file again.
                progress?.Add(-counted);
                counted = 0;

                bool canceled = false, stalled = false;
                Raw raw;
                // The verb is PUT, which is why RetryDelay is called with idempotent true below.
                using (var req = new UnityWebRequest(Url(path), "PUT"))
                {
                    // The body is streamed from disk by the handler rather than loaded into memory
                    // by this code.
                    var up = new UploadHandlerFile(file);
                    up.contentType = "application/octet-stream";
                    req.uploadHandler = up;
                    // The JSON reply is buffered so that Finish can parse it into T.
                    req.downloadHandler = new DownloadHandlerBuffer();
                    Prepare(req, true);
                    var op = req.SendWebRequest();
                    float lastMove = Time.realtimeSinceStartup;
                    // Same stall rule as Download: max(30, RequestTimeout) seconds without
                    // progress.
                    int stallSec = Math.Max(MinStallSeconds, OnlineConfig.RequestTimeout);
                    while (!op.isDone)
                    {
                        if (cancel != null && cancel()) { canceled = true; req.Abort(); break; }
                        long u = (long)req.uploadedBytes;
                        // Once uploadProgress reaches 1 only the server's reply is pending, so the
                        // stall timer is four times longer: with stallSec 30 the upload waits 120
                        // s for the answer.
                        if (u != counted) { progress?.Add(u - counted); counted = u; lastMove = Time.realtimeSinceStartup; }
                        else if (Time.realtimeSinceStartup - lastMove > stallSec * (req.uploadProgress >= 1f ? 4 : 1))
                        { stalled = true; req.Abort(); break; }
                        yield return null;
                    }
                    // readBody true, so the buffered JSON reply lands in Raw.Body.
                    raw = canceled || stalled ? null : ToRaw(req, true);
                }

                // Cancel takes back every byte counted for this try so the caller's total stays
                // right.
                if (canceled) { progress?.Add(-counted); fail?.Invoke(ApiError.Local("canceled", "")); yield break; }
                if (stalled) raw = new Raw { Status = 0, Error = new ApiError { Status = 0, Code = "timeout", Message = "stalled" } };

                // Success is handed straight to Finish, which parses the reply or reports
                // bad_response.
                if (raw.Error == null) { Finish(raw, ok, fail); yield break; }
                // A session error renews the session once and repeats without any delay.
                if (!reauthed && IsSessionError(raw)) { PmfSession.Invalidate(); reauthed = true; attempt++; continue; }
                float delay = RetryDelay(raw, attempt, idempotent: true);
                // A final failure takes back this try's bytes before reporting the error.
                if (delay < 0f) { progress?.Add(-counted); fail?.Invoke(raw.Error); yield break; }
                Plugin.Log?.LogInfo($"[Forge/Online] Upload {path}: {raw.Error} – neuer Versuch in {delay:0} s.");
                // The caller's step text is saved so it can be put back after the wait.
                string upDe = progress?.StepDe, upEn = progress?.StepEn;
                Describe(raw.Error, out string de, out string en);
                progress?.SetStep($"Warte auf Server (Versuch {attempt + 2}/{MaxRetries + 1}, {delay:0} s): {de}",
                                  $"Waiting for server (attempt {attempt + 2}/{MaxRetries + 1}, {delay:0} s): {en}");
                yield return new WaitForSecondsRealtime(delay);
                progress?.SetStep(upDe, upEn);
                attempt++;
            }
        }

        internal static UnityWebRequest Prepare(UnityWebRequest req, bool session)
        {
            // Every request carries the client key, asks for JSON and sends a fixed User-Agent.
            req.SetRequestHeader("X-Forge-Key", OnlineConfig.EffectiveClientKey);
            req.SetRequestHeader("Accept", "application/json");
            req.SetRequestHeader("User-Agent", "LorviNex/0.5.1");
            // Bearer auth is added only for session calls that actually have a token. The
            // moderation token goes only with it, and only when it is non-empty.
            if (session && !string.IsNullOrEmpty(PmfSession.Token))
            {
                req.SetRequestHeader("Authorization", "Bearer " + PmfSession.Token);
                string modToken = Moderation.ActiveToken;
                if (modToken.Length > 0)
                    req.SetRequestHeader("X-Mod-Token", modToken);
            }
            return req;
        }

        // ----- error texts ---------------------------------------------------
        internal static string Text(ApiError e)
        {
            // Picks the German or English text through Loc.Tr.
            Describe(e, out string de, out string en);
            return Loc.Tr(de, en);
        }

        internal static string WaitText(int sec, bool german)
        {
            // Values below 1 are shown as 1 s. Examples: 45 gives "45 s" and 89 gives "89 s". 90
            // gives (90+59)/60 = 2, shown as "2 min", so minutes are rounded up.
            sec = Math.Max(1, sec);
            if (sec < 90) return sec + " s";
            int min = (sec + 59) / 60;
            if (min < 90) return min + " min";
            // Examples: 5400 s is 90 min, shown as "1 h 30 min". 7200 s is 120 min, shown as "2
            // h".
            int hours = min / 60, rest = min % 60;
            return rest != 0 ? $"{hours} h {rest} min" : $"{hours} h";
        }

        internal static void Describe(ApiError e, out string de, out string en)
        {
            // A null error gets a generic text rather than an exception.
            if (e == null) { de = "Unbekannter Fehler."; en = "Unknown error."; return; }
            switch (e.Code)
            {
                case "offline":
                    de = "Server nicht erreichbar – Internetverbindung prüfen.";
                    en = "Server unreachable – check your internet connection.";
                    return;
                case "timeout":
                    de = "Zeitüberschreitung – der Server antwortet nicht.";
                    en = "Timed out – the server is not responding.";
                    return;
                case "canceled":
                    de = "Abgebrochen.";
                    en = "Canceled.";
                    return;
                case "lobby_banned":
                    // A negative ban end is clamped to 0 before it goes to LobbyBans.BanText.
                    LobbyBans.BanText(Math.Max(0L, e.BannedUntil), e.BanReason, "", out de, out en);
                    return;
                case "online_disabled":
                    de = "Online ist in der Config ausgeschaltet ([Online] Enabled).";
                    en = "Online features are disabled in the config ([Online] Enabled).";
                    return;
                case "steam_offline":
                    de = "Steam ist nicht bereit – ohne Steam-Anmeldung keine Online-Funktionen.";
                    en = "Steam is not ready – online features need a Steam login.";
                    return;
                case "session_failed":
                    de = "Anmeldung am Server fehlgeschlagen.";
                    en = "Signing in to the server failed.";
                    return;
                case "io_error":
                    de = "Datei konnte nicht gelesen oder geschrieben werden: " + e.Message;
                    en = "Could not read or write a file: " + e.Message;
                    return;
                case "bad_response":
                    de = "Unerwartete Antwort vom Server.";
                    en = "Unexpected response from the server.";
                    return;
                case "bad_request":
                    de = "Anfrage konnte nicht erstellt werden.";
                    en = "Could not build the request.";
                    return;
                case "range_ignored":
                    de = "Fortsetzen nicht möglich – Datei wird neu geladen.";
                    en = "Cannot resume – downloading again.";
                    return;
                case "invalid_key":
                    de = "Client-Schlüssel abgelehnt – Peak Workshop aktualisieren.";
                    en = "Client key rejected – please update Peak Workshop.";
                    return;
                case "session_expired":
                case "session_required":
                    de = "Sitzung abgelaufen – bitte erneut versuchen.";
                    en = "Session expired – please try again.";
                    return;
                case "device_mismatch":
                    de = "Diese SteamID ist an einen anderen PC gebunden. Mit Steam-Anmeldung (Ticket) erneut versuchen oder den Betreiber fragen.";
                    en = "This SteamID is bound to another PC. Retry with a Steam ticket or contact the operator.";
                    return;
                case "banned":
                    de = "Dieses Konto ist gesperrt.";
                    en = "This account is banned.";
                    return;
                case "not_owner":
                    de = "Das gehört einem anderen Autor.";
                    en = "This belongs to another author.";
                    return;
                case "id_taken":
                    de = "Diese Kennung ist schon vergeben.";
                    en = "This ID is already taken.";
                    return;
                case "too_large":
                    de = "Zu groß für den Server-Grenzwert.";
                    en = "Too large for the server limit.";
                    return;
                case "quota_exceeded":
                    de = "Speicher-Kontingent oder Tageslimit erreicht.";
                    en = "Storage quota or daily limit reached.";
                    return;
                case "disk_low":
                    de = "Der Server hat gerade keinen Platz – später erneut versuchen.";
                    en = "The server is out of space – try again later.";
                    return;
                case "expedition_unavailable":
                    {
                        // Takes the first single-quoted part of the server message as the biome
                        // name. If the message has none, "?" is shown.
                        Match m = Regex.Match(e.Message ?? "", "'([^']+)'");
                        string biome = m.Success ? m.Groups[1].Value : "?";
                        de = "Biom „" + biome + "“ dieser Expedition liegt nicht im Workshop (öffentlich oder per Link) – Mitspieler können es nicht laden.";
                        en = "Biome “" + biome + "” of this expedition isn’t in the workshop (public or link-only) – other players can’t download it.";
                        return;
                    }
                case "rate_limited":
                    // A missing or zero RetryAfterSec still reads as "1 s" through the clamp in
                    // WaitText.
                    de = "Zu viele Anfragen – bitte " + WaitText(e.RetryAfterSec, true) + " warten.";
                    en = "Too many requests – please wait " + WaitText(e.RetryAfterSec, false) + ".";
                    return;
                case "hash_mismatch":
                    de = "Prüfsumme falsch – Datei beschädigt übertragen.";
                    en = "Checksum mismatch – the file arrived damaged.";
                    return;
                case "size_mismatch":
                    de = "Größe stimmt nicht mit der Ankündigung überein.";
                    en = "Size does not match what was announced.";
                    return;
                case "zip_invalid":
                    de = "Paket ist kein gültiges ZIP.";
                    en = "Package is not a valid ZIP.";
                    return;
                case "forbidden_type":
                    de = "Paket enthält einen nicht erlaubten Dateityp.";
                    en = "Package contains a file type that is not allowed.";
                    return;
                case "path_invalid":
                case "absolute_path":
                    de = "Paket enthält einen ungültigen Dateipfad.";
                    en = "Package contains an invalid file path.";
                    return;
                case "zip_bomb":
                    de = "Paket entpackt sich zu groß.";
                    en = "Package expands too much when unpacked.";
                    return;
                case "missing_map_json":
                    de = "map.json fehlt im Paket.";
                    en = "map.json is missing from the package.";
                    return;
                case "missing_item_json":
                    de = "item.json fehlt im Paket.";
                    en = "item.json is missing from the package.";
                    return;
                case "format_unsupported":
                    de = "Kartenformat wird vom Server nicht unterstützt.";
                    en = "Map format is not supported by the server.";
                    return;
                case "origin_missing":
                    de = "Herkunftsangabe (Lizenz/Quelle) fehlt.";
                    en = "Origin (license/source) is missing.";
                    return;
                case "not_self_contained":
                    de = "Karte verweist auf Dateien außerhalb des Pakets.";
                    en = "Map references files outside the package.";
                    return;
                case "unexpected_file":
                    de = "Paket enthält eine unerwartete Datei.";
                    en = "Package contains an unexpected file.";
                    return;
                case "lobby_expired":
                    de = "Die Lobby gibt es nicht mehr.";
                    en = "The lobby no longer exists.";
                    return;
                case "lobby_full":
                    de = "Die Lobby ist voll.";
                    en = "The lobby is full.";
                    return;
                case "code_invalid":
                    de = "Beitrittscode falsch.";
                    en = "Wrong join code.";
                    return;
                case "version_mismatch":
                    de = "Peak Workshop ist zu alt für den Server – bitte aktualisieren.";
                    en = "Peak Workshop is too old for the server – please update.";
                    return;
                case "invalid_json":
                case "invalid_request":
                    de = "Der Server hat die Anfrage abgelehnt (ungültig).";
                    en = "The server rejected the request (invalid).";
                    return;
                case "not_found":
                    de = "Nicht gefunden (gelöscht oder privat).";
                    en = "Not found (deleted or private).";
                    return;
                case "range_not_satisfiable":
                    de = "Fortsetzen nicht möglich.";
                    en = "Cannot resume.";
                    return;
                case "ticket_required":
                    de = "Der Server verlangt eine Steam-Anmeldung (Ticket).";
                    en = "The server requires a Steam ticket.";
                    return;
                case "ticket_invalid":
                    de = "Steam hat die Anmeldung abgelehnt.";
                    en = "Steam rejected the sign-in ticket.";
                    return;
                case "steam_unavailable":
                    de = "Steam kann die Anmeldung gerade nicht bestätigen – später erneut versuchen.";
                    en = "Steam cannot verify the sign-in right now – try again later.";
                    return;
                case "profile_not_found":
                    de = "Zu dieser SteamID gibt es kein Steam-Profil.";
                    en = "No Steam profile exists for this SteamID.";
                    return;
                case "upload_busy":
                    de = "Es läuft schon ein Upload – bitte warten.";
                    en = "Another upload is in progress – please wait.";
                    return;
                case "upload_expired":
                    de = "Upload abgelaufen – bitte neu starten.";
                    en = "Upload expired – please start again.";
                    return;
                case "upload_state":
                    de = "Upload ist in einem falschen Zustand – bitte neu starten.";
                    en = "Upload is in the wrong state – please start again.";
                    return;
                case "length_required":
                    de = "Größenangabe fehlt.";
                    en = "Content length is missing.";
                    return;
                case "db_unavailable":
                case "internal_error":
                    de = "Fehler auf dem Server – später erneut versuchen.";
                    en = "Server error – try again later.";
                    return;
                default:
                    // Unknown codes flagged as offline get the short unreachable text.
                    if (e.Offline)
                    {
                        de = "Server nicht erreichbar.";
                        en = "Server unreachable.";
                        return;
                    }
                    // Example: Status 418, Code "http_418", Message "x" gives "Error 418 http_418:
                    // x". A local error with Status -1 leaves out the status part.
                    string detail = (e.Status > 0 ? e.Status + " " : "") + e.Code
                                    + (string.IsNullOrEmpty(e.Message) ? "" : ": " + e.Message);
                    de = "Fehler " + detail;
                    en = "Error " + detail;
                    return;
            }
        }

        // ----- HTTP core ---------------------------------------------------
        private static readonly JsonSerializerSettings WriteSettings = new JsonSerializerSettings
        {
            // camelCase JSON fields; null members are not sent.
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };
        /// <summary>
        /// Unknown JSON fields are ignored, so extra server fields do not break parsing.
        /// </summary>
        private static readonly JsonSerializerSettings ReadSettings =
            new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore, NullValueHandling = NullValueHandling.Ignore };

        // GET/HEAD/PUT/DELETE are repeated after transient failures; POST is not.
        private static IEnumerator Call(string method, string path, string json, bool session,
                                        IDictionary<string, string> headers,
                                        Action<Raw> done)
        {
            // Reports a local error with Status -1 through done before making any request.
            if (!OnlineConfig.IsEnabled)
            {
                // Online switched off in the config: no HTTP at all.
                done(new Raw { Status = -1, Error = ApiError.Local("online_disabled", "") });
                yield break;
            }
            // Only these four verbs get backoff on transient failures. POST and any other verb
            // fail at once, except for the 429 and session paths.
            bool idempotent = method == UnityWebRequest.kHttpVerbGET || method == UnityWebRequest.kHttpVerbHEAD
                              || method == UnityWebRequest.kHttpVerbPUT || method == UnityWebRequest.kHttpVerbDELETE;
            bool reauthed = false;
            int attempt = 0;

            while (true)
            {
                if (session)
                {
                    bool sok = false;
                    // Runs at the top of every try, so after Invalidate the next try signs in
                    // again.
                    yield return PmfSession.Ensure(v => sok = v);
                    if (!sok)
                    {
                        // The session failure's own HTTP status is passed on when there is one,
                        // otherwise -1.
                        done(new Raw { Status = PmfSession.LastError?.Status ?? -1, Error = PmfSession.LastError ?? ApiError.Local("session_failed", "") });
                        yield break;
                    }
                }

                Raw raw;
                using (var req = new UnityWebRequest(Url(path), method))
                {
                    if (json != null)
                    {
                        // The JSON text is sent as UTF-8 bytes with a JSON content type.
                        byte[] bytes = Encoding.UTF8.GetBytes(json);
                        var up = new UploadHandlerRaw(bytes);
                        up.contentType = "application/json";
                        req.uploadHandler = up;
                    }
                    req.downloadHandler = new DownloadHandlerBuffer();
                    req.timeout = OnlineConfig.RequestTimeout;   // transfer timeout, not retry delay
                    Prepare(req, session);
                    if (headers != null)
                        foreach (var kv in headers)
                            req.SetRequestHeader(kv.Key, kv.Value);
                    // Suspends until the request completes; no progress or cancel polling here.
                    yield return req.SendWebRequest();
                    // A HEAD answer has no body, so none is read.
                    raw = ToRaw(req, readBody: method != UnityWebRequest.kHttpVerbHEAD);
                }

                if (raw.Error == null) { done(raw); yield break; }

                // Only the first session error renews the session; a second one falls through to
                // RetryDelay, which treats it as final.
                if (session && !reauthed && IsSessionError(raw))
                {
                    PmfSession.Invalidate();
                    reauthed = true;
                    attempt++;
                    continue;
                }

                // A negative delay means the error is final, and it is reported as is.
                float delay = RetryDelay(raw, attempt, idempotent);
                if (delay < 0f) { done(raw); yield break; }
                Plugin.Log?.LogInfo($"[Forge/Online] {method} {path}: {raw.Error} – neuer Versuch in {delay:0} s.");
                yield return new WaitForSecondsRealtime(delay);
                // attempt counts renewals too, so a renewal followed by three transient failures
                // uses up the budget.
                attempt++;
            }
        }

        private static Raw ToRaw(UnityWebRequest req, bool readBody)
        {
            // Status starts as the HTTP code and is overwritten with 0 for transport failures.
            var raw = new Raw { Status = req.responseCode };
            try
            {
                // Only buffer handlers expose text. With Download's file handler, Body stays "".
                if (readBody && req.downloadHandler is DownloadHandlerBuffer)
                    raw.Body = req.downloadHandler.text ?? "";
            }
            catch { raw.Body = ""; }   // body not readable as text

            // Either the connection failed or no HTTP status arrived. These count as status 0 and
            // are split into timeout or offline by searching the error text.
            if (req.result == UnityWebRequest.Result.ConnectionError
                || (req.responseCode == 0 && req.result != UnityWebRequest.Result.Success))
            {
                string rawErr = req.error ?? "";
                bool timeout = rawErr.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
                               || rawErr.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0;
                raw.Status = 0;
                raw.Error = new ApiError { Status = 0, Code = timeout ? "timeout" : "offline", Message = rawErr };
                return raw;
            }
            // An HTTP error starts with code "http_<status>", such as http_403, and is then
            // refined from a JSON error body when there is one.
            if (req.responseCode >= 400 || req.result == UnityWebRequest.Result.ProtocolError)
            {
                var e = new ApiError { Status = (int)req.responseCode, Code = "http_" + req.responseCode, Message = req.error ?? "" };
                try
                {
                    // Any fields the error JSON carries overwrite the generic code and message,
                    // and also fill the retry, attempts and ban details.
                    var body = string.IsNullOrEmpty(raw.Body) ? null : JsonConvert.DeserializeObject<ErrorBody>(raw.Body, ReadSettings);
                    if (body != null)
                    {
                        if (!string.IsNullOrEmpty(body.Code)) e.Code = body.Code;
                        if (!string.IsNullOrEmpty(body.Message)) e.Message = body.Message;
                        else if (!string.IsNullOrEmpty(body.Error)) e.Message = body.Error;
                        e.RetryAfterSec = body.RetryAfterSec;
                        if (body.AttemptsLeft.HasValue) e.AttemptsLeft = body.AttemptsLeft.Value;
                        if (body.Until.HasValue) e.BannedUntil = body.Until.Value;   // lobby_banned
                        e.BanReason = body.Reason ?? "";
                        e.Suggestion = body.Suggestion ?? "";
                    }
                }
                catch { /* non-JSON error body */ }
                // Bare 404 / 5xx answers without an error code get readable codes.
                if (req.responseCode == 404 && e.Code.StartsWith("http_", StringComparison.Ordinal))
                    e.Code = "not_found";
                // A 5xx without its own code becomes internal_error, which Describe shows as a
                // server error.
                if (req.responseCode >= 500 && e.Code.StartsWith("http_", StringComparison.Ordinal))
                    e.Code = "internal_error";
                // The Retry-After header is used only when the body gave no positive wait, and
                // only in whole-seconds form.
                if (e.RetryAfterSec <= 0 && int.TryParse(req.GetResponseHeader("Retry-After"), out int headerRetry))
                    e.RetryAfterSec = headerRetry;
                raw.Error = e;
                return raw;
            }
            // A transfer that succeeded at HTTP level but failed in the handler is reported as
            // bad_response.
            if (raw.Error == null && req.result == UnityWebRequest.Result.DataProcessingError)
                raw.Error = new ApiError { Status = (int)req.responseCode, Code = "bad_response", Message = req.error ?? "" };
            return raw;
        }

        internal static IDictionary<string, string> GrantHeaders(string grant)
        {
            // Returns null for an empty grant, which the request builders treat as no extra
            // headers.
            return string.IsNullOrEmpty(grant) ? null : new Dictionary<string, string> { { GrantHeader, grant } };
        }

        private static bool IsSessionError(Raw raw)
        {
            // Only these two codes on a 401 trigger a renewal. Other 401 codes, such as
            // invalid_key, stay final.
            return raw.Status == 401 && (raw.Error.Code == "session_expired" || raw.Error.Code == "session_required");
        }

        // Delay after a failed attempt (<0: do not retry). 429 is retried once when the
        // server asks for at most 15 s; timeout / offline and 502/503/504 are retried with
        // exponential backoff for idempotent calls only; everything else is final.
        private static float RetryDelay(Raw raw, int attempt, bool idempotent)
        {
            // Trace: attempt 0 gives 1 s, 1 gives 2 s, 2 gives 4 s, and 3 gives -1 whatever the
            // error.
            if (attempt >= MaxRetries) return -1f;
            var e = raw.Error;
            if (e.Code == "rate_limited" || raw.Status == 429)
            {
                // A rate limit is retried only on the first try and only for a wait from 1 to 15
                // s. Retry-After 20 or a missing value fails at once.
                if (attempt != 0 || e.RetryAfterSec <= 0 || e.RetryAfterSec > 15) return -1f;
                return e.RetryAfterSec;
            }
            if (!idempotent) return -1f;
            // Status 0 covers offline, timeout and stalled transfers.
            if (e.Status == 0 || raw.Status == 502 || raw.Status == 503 || raw.Status == 504)
                return (float)(1 << attempt);
            return -1f;
        }

        private static void Finish<T>(Raw raw, Action<T> ok, Action<ApiError> fail)
        {
            // A missing Raw is reported as bad_response.
            if (raw == null) { fail?.Invoke(ApiError.Local("bad_response", "")); return; }
            if (raw.Error != null) { fail?.Invoke(raw.Error); return; }
            T value;
            try
            {
                // A string T receives the raw body unparsed. An empty body for any other T gives
                // default(T), not an error.
                if (typeof(T) == typeof(string)) value = (T)(object)raw.Body;
                else value = string.IsNullOrEmpty(raw.Body) ? default : JsonConvert.DeserializeObject<T>(raw.Body, ReadSettings);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Forge/Online] Antwort nicht lesbar (" + typeof(T).Name + "): " + e.Message);
                // A parse failure keeps the HTTP status so the caller can still tell which answer
                // could not be read.
                fail?.Invoke(new ApiError { Status = (int)raw.Status, Code = "bad_response", Message = e.Message });
                return;
            }
            ok?.Invoke(value);
        }

        // ----- file helpers ------------------------------------------------
        internal static string Sha256File(string file)
        {
            // Streams the file with a 64 KiB buffer, so even a large file is not loaded whole. The
            // hex text comes from Manifest.Hex and is compared case-insensitively by Download.
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
                return Manifest.Hex(sha.ComputeHash(fs));
        }

        private static void TruncateTo(string file, long length)
        {
            // A length of 0 or less deletes the file. If the file cannot be opened it is deleted
            // too, so the next try starts from byte 0 instead of resuming a damaged part.
            if (length <= 0) { TryDelete(file); return; }
            try { if (!File.Exists(file)) return; using (var fs = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.None)) if (fs.Length > length) fs.SetLength(length); }
            catch { TryDelete(file); }
        }

        private static string ReadErrorCode(string file, long offset)
        {
            try
            {
                // Returns null when there is nothing after offset or when the bytes there are not
                // a JSON error object.
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (fs.Length <= offset) return null;
                    fs.Seek(offset, SeekOrigin.Begin);
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                        return JsonConvert.DeserializeObject<ErrorBody>(sr.ReadToEnd(), ReadSettings)?.Code;
                }
            }
            catch { return null; }
        }

        private static void TryDelete(string file)
        {
            // Errors are swallowed; a file that cannot be deleted is simply left in place.
            try { if (File.Exists(file)) File.Delete(file); } catch { }
        }

        // ----- inner types -------------------------------------------------
        private sealed class Raw
        {
            /// <summary>
            /// Status is 0 for transport failures and stalls, -1 for local errors and otherwise the
            /// HTTP code.
            /// </summary>
            public long Status;
            public ApiError Error;
            public string Body = "";
        }

        private sealed class SpeedMeter
        {
            /// <summary>
            /// The -1 marks the first sample, which only sets the baseline.
            /// </summary>
            private float _t = -1f;
            private long _bytes;
            internal double Bps;

            internal void Sample(long totalBytes)
            {
                float now = Time.realtimeSinceStartup;
                if (_t < 0f) { _t = now; _bytes = totalBytes; return; }
                float dt = now - _t;
                // Samples closer than 0.25 s are skipped and keep the old baseline, so the next
                // sample measures a longer span.
                if (dt < 0.25f) return;
                // The byte difference is clamped at 0, so a position that drops after a restart
                // gives 0 rather than a negative speed.
                double inst = Math.Max(0, totalBytes - _bytes) / dt;
                // Example: dt 0.5 gives alpha 0.167; with Bps 1000 and inst 2000 the new Bps is
                // about 1167. Once dt reaches 3 s, alpha is 1 and the newest value replaces the
                // old one.
                double alpha = Math.Min(1.0, dt / 3.0);            // ≈ 3 s window
                Bps = Bps <= 0 ? inst : Bps + (inst - Bps) * alpha;
                _t = now; _bytes = totalBytes;
            }
        }
    }
}
