using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Generation;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Bridge
{
    /// Localhost bridge: a tiny JSON-RPC server inside PEAK that exposes the
    /// Map Forge to external tools, e.g. an MCP server.
    ///
    /// Transport: HTTP on 127.0.0.1 only, disabled by default (see
    /// [Bridge] Enabled). POST /rpc, JSON body
    /// { "method": "…", "params": { … } }; GET returns name, version and
    /// the list of methods.
    ///
    /// Calls run on the Unity main thread (the listener threads only queue
    /// and wait).
    internal sealed class EditorBridge : MonoBehaviour
    {
        /// After this many seconds a caller gives up. TryAbandon() then wins over TryStart(), so a job whose caller got a timeout is never run later.
        internal const int WaitSeconds = 90;

        /// Jobs the game thread runs per frame (see Update).
        private const int PerFrame = 8;

        /// <summary>
        /// Set in Awake; the static HeldCount and other callers read it, and it stays null until
        /// this component exists.
        /// </summary>
        internal static EditorBridge Instance { get; private set; }

        /// <summary>
        /// Read from other threads without the lock, so the count is only a snapshot; zero when no
        /// bridge instance exists.
        /// </summary>
        internal static int HeldCount => Instance == null ? 0 : Instance._held.Count;

        private HttpListener _listener;
        private Thread _thread;
        private volatile bool _running;
        private readonly Queue<Job> _queue = new Queue<Job>();
        private readonly object _lock = new object();

        /// Methods that run even while a map is being built.
        private static readonly HashSet<string> ReadWhileLoading =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "state", "log.tail", "map.get", "app.quit" };

        // queued while a map is being built; worked off as soon as it ends
        private readonly List<Job> _held = new List<Job>();
        /// <summary>
        /// Keeps the "build finished" line to one per drain, even when the held list takes several
        /// frames to empty.
        /// </summary>
        private bool _heldAnnounced;

        // opened once loading has been reported for longer than the longest legitimate build (ForgeLoad.MaxHoldSeconds): from then on every job runs again.
        private bool _valveOpen;
        /// <summary>
        /// Realtime second at which the current loading stretch began; -1 means nothing is loading
        /// now.
        /// </summary>
        private float _loadingSince = -1f;

        internal int Port { get; private set; }

        private void Awake() => Instance = this;

        private void Start()
        {
            // The bridge stays off unless the config entry exists and is true, so no port is
            // opened by default.
            if (Plugin.BridgeEnabled == null || !Plugin.BridgeEnabled.Value)
            {
                Plugin.Log.LogInfo("[Forge] Brücke aus (ab Werk). Für MCP und Werkzeuge in BepInEx/config/com.dormelor.peakworkshop.cfg unter [Bridge] Enabled = true setzen und das Spiel neu starten.");
                return;
            }
            Port = Plugin.BridgePort.Value;
            try
            {
                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
                _listener.Prefixes.Add($"http://localhost:{Port}/");
                _listener.Start();
                // Set before the thread starts so Serve does not leave its loop at once.
                _running = true;
                _thread = new Thread(Serve) { IsBackground = true, Name = "LorviNex.Bridge" };
                _thread.Start();
                Plugin.Log.LogInfo($"[Forge] Brücke lauscht auf http://127.0.0.1:{Port}/rpc (nur POST mit Content-Type: application/json, " +
                                   $"Host 127.0.0.1:{Port}/localhost:{Port}, ohne Origin-Header)");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Forge] Brücke konnte nicht starten: " + e.Message);
            }
        }

        private void Serve()
        {
            while (_running)
            {
                HttpListenerContext ctx;
                // GetContext throws once OnDestroy stops the listener; with _running false that
                // ends the loop, any other failure just waits for the next request.
                try { ctx = _listener.GetContext(); } catch { if (!_running) break; continue; }
                // Each request blocks for up to WaitSeconds waiting on the game thread, so it runs
                // on the pool and never holds up the accept loop.
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            string payload;
            int status = 200;
            try
            {
                var req = ctx.Request;
                // Checks headers before the body is read, so a refused request never reaches the
                // queue.
                var refusal = Refuse(req.HttpMethod, req.Headers["Host"] ?? req.UserHostName,
                                     req.Headers["Origin"], req.Headers["Sec-Fetch-Site"], req.ContentType, Port, out int refusedStatus);
                if (refusal != null)
                {
                    status = refusedStatus;
                    if (status == 405) ctx.Response.AddHeader("Allow", "GET, POST");
                    payload = JsonConvert.SerializeObject(new { ok = false, error = refusal });
                    LogRefused(refusal, req);
                }
                else if (req.HttpMethod == "GET")
                {
                    // Discovery for external agents: which methods exist and how
                    // they are called (everything else needs the POST body).
                    payload = JsonConvert.SerializeObject(new
                    {
                        ok = true,
                        name = "Peak Workshop",
                        version = "0.5.1",
                        usage = "POST /rpc, Content-Type: application/json, Rumpf {\"method\": \"…\", \"params\": {…}}",
                        methods = BridgeMethods.Names,
                    });
                }
                else
                {
                    string body;
                    using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                    // An empty or whitespace body counts as an empty object; a missing method then
                    // gives "", which RunsWhileLoading lets run at once.
                    var msg = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                    var job = new Job
                    {
                        Method = msg.Value<string>("method") ?? "",
                        Params = msg["params"] as JObject ?? new JObject(),
                    };
                    // The lock is needed because the game thread dequeues from this queue in
                    // Update.
                    lock (_lock) _queue.Enqueue(job);
                    if (!job.Signal.Wait(TimeSpan.FromSeconds(WaitSeconds)))
                    {
                        // If the game thread already called TryStart, the job is running and the
                        // caller gets the plain timeout; otherwise it is marked abandoned and
                        // never runs.
                        if (job.TryAbandon())
                        {
                            // Nobody is listening any more: running it later would change the
                            // Forge behind the caller's back.
                            job.Fail(job.HeldForBuild
                                ? $"Zeitüberschreitung: '{job.Method}' wartete {WaitSeconds} s auf das Ende des Kartenaufbaus und wurde NICHT ausgeführt – nach dem Laden erneut senden (state bzw. load.state zeigen, ob noch gebaut wird)."
                                : $"Zeitüberschreitung: das Spiel hat '{job.Method}' in {WaitSeconds} s nicht angenommen, er wurde NICHT ausgeführt (läuft es? hängt es?).");
                        }
                        else job.Fail("Zeitüberschreitung: das Spiel hat nicht geantwortet (läuft es? ist eine Karte geladen?).");
                    }
                    // Result and Error are written by the game thread before Signal.Set, so they
                    // are read here only after Wait has returned.
                    payload = job.Error != null
                        ? JsonConvert.SerializeObject(new { ok = false, error = job.Error })
                        : new JObject { ["ok"] = true, ["result"] = job.Result ?? JValue.CreateNull() }.ToString(Formatting.None);
                    // Any job error, including a timeout, is reported as 400; 500 is kept for
                    // exceptions in this handler.
                    if (job.Error != null) status = 400;
                }
            }
            catch (Exception e)
            {
                status = 500;
                payload = JsonConvert.SerializeObject(new { ok = false, error = e.Message });
            }

            try
            {
                var buf = Encoding.UTF8.GetBytes(payload);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = buf.Length;
                ctx.Response.OutputStream.Write(buf, 0, buf.Length);
                ctx.Response.OutputStream.Close();
            }
            catch { /* client gave up */ }
        }

        /// Rejects what a browser page could send to the loopback port: a foreign Host (DNS rebinding), an Origin or non-'none' Sec-Fetch-Site header, verbs other than GET/POST (405) and POSTs without a JSON content type. Returns null when the request is accepted.
        internal static string Refuse(string httpMethod, string host, string origin, string fetchSite, string contentType, int port, out int status)
        {
            // 403 is the default for every refusal; only a wrong verb changes it to 405.
            status = 403;
            if (!IsLocalHost(host, port))
                return $"Host '{Clip(host)}' abgelehnt: Die Brücke antwortet nur auf Host 127.0.0.1:{port} oder localhost:{port} (Schutz gegen DNS-Rebinding).";
            if (origin != null)
                return $"Anfrage aus dem Browser abgelehnt (Origin '{Clip(origin)}'): Die Brücke ist nur für Werkzeuge auf diesem Rechner (MCP, Skripte) – die senden keinen Origin-Header.";
            // Sec-Fetch-Site is attached by the browser; 'none' is a request the user started directly.
            if (fetchSite != null && !string.Equals(fetchSite.Trim(), "none", StringComparison.OrdinalIgnoreCase))
                return $"Anfrage aus dem Browser abgelehnt (Sec-Fetch-Site '{Clip(fetchSite)}'): Die Brücke ist nur für Werkzeuge auf diesem Rechner (MCP, Skripte).";
            // GET skips the content-type check because it carries no body.
            if (httpMethod == "GET") return null;
            if (httpMethod != "POST")
            {
                status = 405;
                return $"HTTP-Methode {Clip(httpMethod)} nicht erlaubt: GET / liefert den Zustand der Brücke, Aufträge gehen per POST /rpc.";
            }
            if (!IsJson(contentType))
                return $"Content-Type '{Clip(contentType)}' abgelehnt: POST nur mit Content-Type: application/json (Rumpf {{\"method\": \"…\", \"params\": {{…}}}}).";
            return null;
        }

        private static bool IsLocalHost(string host, int port)
        {
            // A request with no Host is refused, so the loopback check cannot be skipped by
            // leaving the header out.
            if (string.IsNullOrWhiteSpace(host)) return false;
            host = host.Trim();
            // The port must be part of the value: a bare "localhost" or another port is refused.
            return string.Equals(host, $"127.0.0.1:{port}", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, $"localhost:{port}", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsJson(string contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType)) return false;
            // Parameters such as "; charset=utf-8" are dropped, so only the media type is
            // compared.
            int semi = contentType.IndexOf(';');
            return string.Equals((semi < 0 ? contentType : contentType.Substring(0, semi)).Trim(),
                                 "application/json", StringComparison.OrdinalIgnoreCase);
        }

        /// At most 80 printable characters: never leaks an oversized header into the log.
        private static string Clip(string text)
        {
            // Shown in place of a missing header value.
            if (text == null) return "–";
            var sb = new StringBuilder(Math.Min(text.Length, 80));
            foreach (var c in text)
            {
                // The ellipsis is added only when text is left over, so the result is at most 81
                // characters.
                if (sb.Length >= 80) { sb.Append('…'); break; }
                // Control characters become '?' so a header cannot split or forge log lines.
                sb.Append(char.IsControl(c) ? '?' : c);
            }
            return sb.ToString();
        }

        private static readonly object RefusedLock = new object();
        private static DateTime _refusedQuietUntil = DateTime.MinValue;
        private static int _refusedQuiet;
        private static string _refusedLine;

        /// One line per 10 s at most: the first refusal passes through at once, every further one only increments a counter that travels with the next line. Update writes the line.
        private static void LogRefused(string why, HttpListenerRequest request)
        {
            lock (RefusedLock)
            {
                var now = DateTime.UtcNow;
                // While a line is still waiting for Update, later refusals are only counted, so a
                // burst never queues more than one line.
                if (now < _refusedQuietUntil || _refusedLine != null) { _refusedQuiet++; return; }
                _refusedQuietUntil = now.AddSeconds(10);
                _refusedLine = $"[Forge] Brücke: {Clip(request.HttpMethod)} {Clip(request.RawUrl)} abgelehnt – {why}"
                    + (_refusedQuiet > 0 ? $" ({_refusedQuiet} weitere Ablehnung(en) davor nicht einzeln gemeldet)" : "");
                _refusedQuiet = 0;
            }
        }

        private void Update()
        {
            // Refusals happen on pool threads but logging is done here; the exchange takes the
            // pending line exactly once.
            var refused = Interlocked.Exchange(ref _refusedLine, null);
            if (refused != null) Plugin.Log.LogWarning(refused);

            bool loading = LoadingNow();
            int budget = PerFrame;

            // Finished building: what was held for it runs now, before new calls
            // (a level.place held behind map.clear must not land on the old map).
            if (!loading && _held.Count > 0)
            {
                if (!_heldAnnounced)
                {
                    _heldAnnounced = true;
                    Plugin.Log.LogInfo($"[Forge] Brücke: Aufbau fertig – {_held.Count} zurückgestellte(r) Auftrag/Aufträge laufen jetzt: " +
                                       string.Join(", ", _held.ConvertAll(j => j.Method)) + ".");
                }
                // A job skipped as abandoned costs no budget, so stale held jobs clear out without
                // using up the frame.
                while (budget > 0 && _held.Count > 0)
                {
                    var job = _held[0]; _held.RemoveAt(0);
                    if (Run(job)) budget--;
                }
                // New queue items wait until every held job is done, keeping them in order behind
                // the held writes.
                if (_held.Count > 0) return;
                _heldAnnounced = false;
            }

            // Budget counts executed jobs only; the cap of 64 bounds the loop when most dequeued
            // jobs are held or skipped.
            for (int processed = 0; budget > 0 && processed < 64; processed++)
            {
                Job job;
                lock (_lock) { if (_queue.Count == 0) break; job = _queue.Dequeue(); }

                // The test uses the loading state sampled at the start of this frame, not a fresh
                // one for each job.
                if (loading && !RunsWhileLoading(job.Method, job.Params))
                {
                    job.HeldForBuild = true;
                    _held.Add(job);
                    Plugin.Log.LogInfo($"[Forge] Brücke: '{job.Method}' wartet, bis die Karte aufgebaut ist (Lesemethoden laufen weiter).");
                    continue;
                }
                if (Run(job)) budget--;
            }
        }

        /// False = the job was skipped because its caller has already received a timeout (see Handle).
        private static bool Run(Job job)
        {
            // Loses to an earlier TryAbandon from Handle, so a job whose caller already got a
            // timeout does nothing.
            if (!job.TryStart())
            {
                Plugin.Log.LogWarning($"[Forge] Brücke: '{job.Method}' NICHT ausgeführt – der Aufrufer hat nach {WaitSeconds} s aufgegeben" +
                                      (job.HeldForBuild ? " (wartete auf das Ende des Kartenaufbaus)." : "."));
                return false;
            }
            try { BridgeMethods.Run(job); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Forge] Brücke {job.Method}: {e}");
                // A method that already completed or failed the job before throwing keeps that
                // answer.
                if (!job.Done) job.Fail(e.GetType().Name + ": " + e.Message);
            }
            return true;
        }

        /// Whether a method may run while a map is being built: reads and
        /// unknown names run at once, known methods are held until the build
        /// has finished.
        internal static bool RunsWhileLoading(string method, JObject p)
        {
            // An empty method name runs at once, so its error comes back without waiting for a
            // build.
            if (string.IsNullOrEmpty(method)) return true;
            if (ReadWhileLoading.Contains(method)) return true;
            // every '*.state' method only reads progress
            if (method.EndsWith(".state", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(method, "view.screenshot", StringComparison.OrdinalIgnoreCase))
            {
                // Only a screenshot with "screen": true may run during a build; a missing or
                // non-boolean value holds it.
                try { return p?.Value<bool?>("screen") ?? false; }
                catch { return false; }
            }
            foreach (var known in BridgeMethods.Names)
                if (string.Equals(known, method, StringComparison.OrdinalIgnoreCase)) return false;
            // An unknown name fails at once with the 'unbekannte Methode'
            // answer — queueing it would only make the caller sit out a build.
            return true;
        }

        private bool LoadingNow()
        {
            // Any frame that is not busy resets both the start time and the valve, so the next
            // build gets the full limit again.
            var loading = ForgeLoad.Busy; if (!loading) { _loadingSince = -1f; _valveOpen = false; return false; }
            float now = Time.realtimeSinceStartup;
            if (_loadingSince < 0f) _loadingSince = now;
            if (_valveOpen) return false;
            // Without a config entry the limit is 600 s, and it is never below 60 s; with 30
            // configured, the valve opens after 60 s.
            int longest = ForgeLoad.MaxHoldSeconds?.Value ?? 600;
            if (now - _loadingSince < Mathf.Max(60, longest)) return true;
            // Once open, the valve stays open until Busy goes false, so held and new jobs run for
            // the rest of this build.
            _valveOpen = true;
            Plugin.Log.LogWarning($"[Forge] Brücke: Der Aufbau meldet seit {now - _loadingSince:0} s ununterbrochen „läuft“ (ForgeLoad.Busy) – " +
                                  "der Treiber hängt vermutlich. Die Brücke führt ab jetzt wieder alle Aufträge aus.");
            return false;
        }

        private void OnDestroy()
        {
            // Cleared before Stop so the GetContext exception in Serve ends the loop instead of
            // retrying.
            _running = false;
            try { _listener?.Stop(); _listener?.Close(); } catch { }
        }

        internal sealed class Job
        {
            internal string Method;
            internal JObject Params;
            internal JToken Result;
            internal string Error;
            internal bool Done;
            // held back by the gate because a map was being built
            internal volatile bool HeldForBuild;
            // Both the handler thread (after a timeout) and the game thread (before
            // running) decide once per job, whoever gets there first.
            private int _state; // 0 = open, 1 = running, 2 = abandoned
            /// <summary>
            /// Moves from open to running at most once; false if the job was abandoned.
            /// </summary>
            internal bool TryStart() => Interlocked.CompareExchange(ref _state, 1, 0) == 0;
            internal bool TryAbandon() => Interlocked.CompareExchange(ref _state, 2, 0) == 0;
            internal readonly ManualResetEventSlim Signal = new ManualResetEventSlim(false);
            /// <summary>
            /// Signal is set last, so the waiting handler sees Result, Error and Done.
            /// </summary>
            internal void Complete(JToken result) { Result = result; Done = true; Signal.Set(); }
            internal void Fail(string error) { Error = error; Done = true; Signal.Set(); }
        }
    }
}
