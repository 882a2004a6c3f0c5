// Stands in for the online catalogue's server: a small HTTP server on 127.0.0.1 that answers the
// plug-in's online client (catalogue, publishing, downloads, votes, reports, subscriptions, news,
// moderation, expeditions, lobby registry, placement recordings). State lives in the data folder
// (state.json and a blob store of files by SHA-256).
//
// Command line:
//   dotnet run --project stubs/OnlineServer -- --port N --data DIR --client-key K
//       [--mod-password P] [--moderators ID[,ID]]
//   Environment instead of options: ONLINE_PORT, ONLINE_DATA, ONLINE_CLIENT_KEY,
//   ONLINE_MOD_PASSWORD, ONLINE_MODERATORS. Without a client key the server does not start;
//   without a moderator password moderation stays disabled.
//
// Every request carries X-Forge-Key = the client key (else 401 {code:"invalid_key"}). Errors are
// {code, message} plus retryAfterSec / attemptsLeft / until / reason / suggestion where they apply.
// Times are Unix milliseconds. A session is sent as "Authorization: Bearer <token>".
//
// ---- API for the client's missing pieces (sign-in, lobby registry, thumbnails) ----------------
// Sign-in (PmfSession):
//   POST /auth/steam {ticket, steamId, personaName}
//     ticket = hex or base64 of the ticket bytes; the Steam stand-in's ticket is the UTF-8 bytes of
//     "steam:<steamId>:<personaName>" (steamId 17 digits). steamId, when sent, must match it.
//     → 200 SessionReply {token, expiresAt (ms, 24 h), level:"ticket", steamId, personaName}
//     errors: 400 ticket_required (no ticket), 401 ticket_invalid (any other form),
//             403 banned {until, reason}, 401 invalid_key.
//   A request with an unknown or expired token gets 401 session_expired where a session is needed
//   (401 session_required without one); elsewhere it is served anonymously.
// Lobby registry (LobbyRegistry) — a lobby expires 90 s after its last register/heartbeat:
//   POST /lobbies  (session) register; body (all optional but room):
//     {lobbyId?, room, code?, name, region, visibility:"public"|"private", state, players,
//      maxPlayers, playerNames[], friendlyFire, lateJoin, teamMode, forgeVersion, gameVersion,
//      hostPingMs, map:{type, id, rev, cid, pkg, title, size, stages}, biomes:[{id, rev}],
//      bans:[{steamId, until (ms, 0 = for good), reason}]}
//     code = join code players type (defaults to room). lobbyId given and still the caller's: update.
//     → {lobbyId, joinCode, ttlSec, grant, refused[]}
//       grant = space-separated map grants "<id>#<rev>.<sig>" for the map and each biome
//       (GrantKey(g) = the part before the last '.'); refused = biome ids not in the workshop.
//   PUT /lobbies/{lid}  (session, host) heartbeat; same body, only the fields sent change
//     → same reply; 404 lobby_expired once gone (register again), 403 not_owner.
//   DELETE /lobbies/{lid}  (session, host) → {ok}.
//   GET /lobbies?forgeVersion=&gameVersion=  → {lobbies:[Lobby], ttlSec}, public ones only.
//     Lobby = {lobbyId, name, room, hostName, host{steamId, name}, players, maxPlayers,
//       playerNames[], region, hostPingMs, friendlyFire, lateJoin, state, teamMode, visibility,
//       hasCode, compatible (same forge/game version as asked), downloadable, forgeVersion,
//       gameVersion, map{type, id, rev, cid, pkg, title, size, stages, visibility}, updatedAt, ageSec}
//   GET /lobbies/code/{CODE}  → Lobby (private ones too; code compared ignoring case, '-' and ' ')
//     404 not_found.
//   POST /lobbies/{lid}/join {code?}  (session) → {lobbyId, room, region, map{…, grant}}
//     errors: 404 lobby_expired, 403 lobby_banned {until, reason}, 403 code_invalid (private lobby,
//     wrong code), 409 lobby_full.
//   POST /lobbies/{lid}/gone  → {ok}: the room is gone; the host's report removes the lobby, anyone
//     else's hides it until the host's next heartbeat.
//   X-Map-Grant: <grant …> opens unlisted content (detail, manifest, thumb) and a lobby's
//     placement recording.
// Thumbnails (ThumbCache):
//   GET /{maps|biomes|assets|items|npcs}/{id}/thumb[?rev=N]  → the package's thumb.png (or
//     thumb.jpg) bytes of that revision (latest without rev); 404 not_found if there is none.
//     Catalogue items carry thumbUrl = that path when a thumbnail exists.
// -----------------------------------------------------------------------------------------------
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OnlineServer
{
    sealed class ApiException : Exception
    {
        internal readonly int Status;
        internal readonly string Code;
        internal readonly JObject Extra;

        internal ApiException(int status, string code, string message = "", JObject extra = null) : base(message)
        {
            Status = status; Code = code; Extra = extra;
        }
    }

    sealed class Reply
    {
        internal int Status = 200;
        internal JToken Json;
        internal string FilePath;
        internal string ContentType = "application/octet-stream";
        internal bool Range;

        internal static Reply Of(JToken json, int status = 200) => new Reply { Json = json, Status = status };
        internal static Reply File(string path, string type = "application/octet-stream") =>
            new Reply { FilePath = path, ContentType = type, Range = true };
    }

    /// <summary>One request: method, path segments, query, body and the caller.</summary>
    sealed class Ctx
    {
        internal HttpListenerRequest Rq;
        internal string Method = "";
        internal string[] Seg = new string[0];
        internal NameValueCollection Q = new NameValueCollection();
        internal byte[] Body = new byte[0];
        internal string BodyFile;            // streamed PUT bodies
        internal string BodySha = "";
        internal long BodySize;
        internal User User;
        internal Session Session;
        internal bool TokenBad;
        internal string ModToken = "";
        internal string[] Grants = new string[0];
        JObject _json;

        internal JObject Json
        {
            get
            {
                if (_json != null) return _json;
                if (Body.Length == 0) return _json = new JObject();
                try { _json = JToken.Parse(Encoding.UTF8.GetString(Body)) as JObject; }
                catch (JsonException e) { throw new ApiException(400, "invalid_json", e.Message); }
                if (_json == null) throw new ApiException(400, "invalid_json", "JSON object expected");
                return _json;
            }
        }

        internal string Str(string key) => Json.Value<string>(key);

        internal User NeedUser()
        {
            if (User != null) return User;
            throw TokenBad ? new ApiException(401, "session_expired", "Session expired – sign in again.")
                           : new ApiException(401, "session_required", "Sign in first.");
        }

        internal bool IsModerator => User != null && Program.Moderators.Contains(User.SteamId);

        /// <summary>Moderator session with a valid unlock token.</summary>
        internal bool ModUnlocked => IsModerator && Mod.TokenValid(ModToken, User.SteamId);

        internal int Int(string q, int def)
        {
            var v = Q[q];
            return v != null && int.TryParse(v, out int i) ? i : def;
        }
    }

    static class Program
    {
        internal static string ClientKey = "";
        internal static string ModPassword = "";
        internal static HashSet<string> Moderators = new HashSet<string>();
        const long MaxJsonBody = 4L * 1024 * 1024;

        static int Main(string[] args)
        {
            var opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
                if (args[i].StartsWith("--", StringComparison.Ordinal))
                    opt[args[i].Substring(2)] = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : "";
            string Opt(string name, string env) =>
                opt.TryGetValue(name, out var v) && v.Length > 0 ? v : Environment.GetEnvironmentVariable(env) ?? "";

            if (!int.TryParse(Opt("port", "ONLINE_PORT"), out int port) || port <= 0 || port > 65535)
            { Console.Error.WriteLine("--port N fehlt oder ist ungültig."); return 2; }
            string data = Opt("data", "ONLINE_DATA");
            if (data.Length == 0) { Console.Error.WriteLine("--data DIR fehlt."); return 2; }
            ClientKey = Opt("client-key", "ONLINE_CLIENT_KEY");
            if (ClientKey.Length == 0) { Console.Error.WriteLine("--client-key K fehlt (oder ONLINE_CLIENT_KEY)."); return 2; }
            ModPassword = Opt("mod-password", "ONLINE_MOD_PASSWORD");
            foreach (var id in Opt("moderators", "ONLINE_MODERATORS").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                Moderators.Add(id.Trim());

            Store.Load(data);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine($"Online server on http://127.0.0.1:{port}/ – data {Store.Dir}, {Moderators.Count} moderator(s), "
                              + $"moderation {(ModPassword.Length > 0 ? "on" : "off")}.");
            while (listener.IsListening)
            {
                HttpListenerContext hc;
                try { hc = listener.GetContext(); }
                catch (HttpListenerException) { break; }
                Task.Run(() => Serve(hc));
            }
            return 0;
        }

        static void Serve(HttpListenerContext hc)
        {
            var rq = hc.Request;
            Reply reply;
            string tmp = null;
            try
            {
                var ctx = new Ctx { Rq = rq, Method = rq.HttpMethod.ToUpperInvariant() };
                var path = rq.Url.AbsolutePath;
                ctx.Seg = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
                ctx.Q = ParseQuery(rq.Url.Query);
                if (!FixedEquals(rq.Headers["X-Forge-Key"] ?? "", ClientKey))
                    throw new ApiException(401, "invalid_key", "Unknown client key.");
                // Bulk bodies (upload zips, placement recordings) are streamed to a temp file.
                if (ctx.Method == "PUT" && ctx.Seg.Length >= 2 && (ctx.Seg[0] == "uploads" || ctx.Seg[0] == "lobbies" && ctx.Seg.Length == 3 && ctx.Seg[2] == "scatter"))
                {
                    tmp = Path.Combine(Store.TmpDir, Util.RandomHex(8));
                    ReadToFile(rq.InputStream, tmp, ctx.Seg[0] == "uploads" ? Catalog.MaxPacked + 1 : Lobbies.MaxScatter + 1, ctx);
                    ctx.BodyFile = tmp;
                }
                else if (rq.HasEntityBody)
                {
                    using (var ms = new MemoryStream())
                    {
                        var buf = new byte[65536];
                        int n;
                        while ((n = rq.InputStream.Read(buf, 0, buf.Length)) > 0)
                        {
                            ms.Write(buf, 0, n);
                            if (ms.Length > MaxJsonBody) throw new ApiException(413, "too_large", "Request body too large.");
                        }
                        ctx.Body = ms.ToArray();
                    }
                }
                lock (Store.Gate)
                {
                    Identify(ctx);
                    reply = Route(ctx);
                }
            }
            catch (ApiException e) { reply = Error(e); }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{rq.HttpMethod} {rq.Url.AbsolutePath}: {e}");
                reply = Error(new ApiException(500, "internal_error", e.Message));
            }
            finally { if (tmp != null) { try { File.Delete(tmp); } catch { } } }
            try { Write(hc, reply); }
            catch (Exception e) { Console.Error.WriteLine("write: " + e.Message); }
            finally { try { hc.Response.Close(); } catch { } }
        }

        static Reply Error(ApiException e)
        {
            var o = new JObject { ["code"] = e.Code, ["error"] = e.Code, ["message"] = e.Message ?? "" };
            if (e.Extra != null) foreach (var p in e.Extra.Properties()) o[p.Name] = p.Value;
            return Reply.Of(o, e.Status);
        }

        static void ReadToFile(Stream src, string file, long limit, Ctx ctx)
        {
            using (var hash = SHA256.Create())
            using (var fs = File.Create(file))
            {
                var buf = new byte[81920];
                int n;
                long total = 0;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    total += n;
                    if (total > limit) throw new ApiException(413, "too_large", "Body larger than allowed.");
                    hash.TransformBlock(buf, 0, n, null, 0);
                    fs.Write(buf, 0, n);
                }
                hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                ctx.BodySha = Util.Hex(hash.Hash);
                ctx.BodySize = total;
            }
        }

        static void Identify(Ctx ctx)
        {
            var auth = ctx.Rq.Headers["Authorization"] ?? "";
            if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var token = auth.Substring(7).Trim();
                if (Store.S.Sessions.TryGetValue(token, out var s) && s.ExpiresAt > Util.Now && Store.UserOf(s.SteamId) is User u && !u.Banned)
                {
                    ctx.User = u; ctx.Session = s;
                    if (Util.Now - u.LastSeen > 60000) { u.LastSeen = Util.Now; Store.Save(); }
                }
                else ctx.TokenBad = true;
            }
            ctx.ModToken = ctx.Rq.Headers["X-Mod-Token"] ?? "";
            ctx.Grants = (ctx.Rq.Headers["X-Map-Grant"] ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static Reply Route(Ctx c)
        {
            var s = c.Seg;
            string m = c.Method;
            if (s.Length == 0) throw new ApiException(404, "not_found");
            switch (s[0])
            {
                case "auth":
                    if (s.Length == 2 && s[1] == "steam" && m == "POST") return Auth.Steam(c);
                    break;
                case "uploads": return Catalog.Uploads(c);
                case "files":
                    if (s.Length == 2 && (m == "GET" || m == "HEAD")) return Catalog.FileBlob(c, s[1]);
                    break;
                case "manifests":
                    if (s.Length == 2 && m == "GET") return Catalog.ManifestByPkg(c, s[1]);
                    break;
                case "featured":
                    if (s.Length == 1 && m == "GET") return Mod.FeaturedPublic(c);
                    break;
                case "me": return Catalog.Me(c);
                case "resolve":
                    if (s.Length == 1 && m == "POST") return Catalog.Resolve(c);
                    break;
                case "news":
                    if (s.Length == 1 && m == "GET") return Mod.NewsPublic(c);
                    break;
                case "mod": return Mod.Route(c);
                case "expeditions":
                    if (s.Length == 2 && s[1] == "roll" && m == "POST") return Expeditions.Roll(c);
                    if (s.Length == 3 && s[1] == "code" && m == "GET") return Expeditions.ByCode(c, s[2]);
                    if (s.Length == 2 && s[1] == "started" && m == "POST") return Expeditions.Started(c);
                    return Catalog.Catalogue(c, "expedition");
                case "lobbies": return Lobbies.Route(c);
                default:
                    var type = Util.TypeOfPlural(s[0]);
                    if (type != null) return Catalog.Catalogue(c, type);
                    break;
            }
            throw new ApiException(m == "GET" || m == "POST" || m == "PUT" || m == "PATCH" || m == "DELETE" ? 404 : 405, "not_found", "No such path.");
        }

        static void Write(HttpListenerContext hc, Reply r)
        {
            var rs = hc.Response;
            if (r.FilePath != null)
            {
                long len = new FileInfo(r.FilePath).Length, from = 0, to = len - 1;
                var range = hc.Request.Headers["Range"];
                int status = 200;
                if (r.Range && !string.IsNullOrEmpty(range) && range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
                {
                    var spec = range.Substring(6).Split(',')[0].Trim();
                    var dash = spec.IndexOf('-');
                    bool ok = dash >= 0;
                    long a = 0, b = len - 1;
                    if (ok && dash == 0) { ok = long.TryParse(spec.Substring(1), out long tail) && tail > 0; a = Math.Max(0, len - tail); }
                    else if (ok)
                    {
                        ok = long.TryParse(spec.Substring(0, dash), out a);
                        if (ok && dash + 1 < spec.Length) ok = long.TryParse(spec.Substring(dash + 1), out b);
                        b = Math.Min(b, len - 1);
                    }
                    if (!ok || a >= len || a > b)
                    {
                        rs.Headers["Content-Range"] = "bytes */" + len;
                        Write(hc, Error(new ApiException(416, "range_not_satisfiable", "Range outside the file.")));
                        return;
                    }
                    from = a; to = b; status = 206;
                    rs.Headers["Content-Range"] = $"bytes {from}-{to}/{len}";
                }
                rs.StatusCode = status;
                rs.ContentType = r.ContentType;
                rs.Headers["Accept-Ranges"] = "bytes";
                long count = Math.Max(0, to - from + 1);
                rs.ContentLength64 = count;
                if (hc.Request.HttpMethod == "HEAD") return;
                using (var fs = new FileStream(r.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    fs.Position = from;
                    var buf = new byte[81920];
                    while (count > 0)
                    {
                        int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, count));
                        if (n <= 0) break;
                        rs.OutputStream.Write(buf, 0, n);
                        count -= n;
                    }
                }
                return;
            }
            var o = r.Json ?? new JObject();
            if (r.Status >= 400 && o is JObject eo && eo.Value<int?>("retryAfterSec") is int ra) rs.Headers["Retry-After"] = ra.ToString();
            var bytes = new UTF8Encoding(false).GetBytes(o.ToString(Formatting.None));
            rs.StatusCode = r.Status;
            rs.ContentType = "application/json; charset=utf-8";
            rs.ContentLength64 = bytes.Length;
            if (hc.Request.HttpMethod != "HEAD") rs.OutputStream.Write(bytes, 0, bytes.Length);
        }

        static NameValueCollection ParseQuery(string q)
        {
            var nv = new NameValueCollection();
            foreach (var part in (q ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string k = Uri.UnescapeDataString((eq < 0 ? part : part.Substring(0, eq)).Replace('+', ' '));
                string v = eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
                nv[k] = v;
            }
            return nv;
        }

        internal static bool FixedEquals(string a, string b) =>
            CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Util.Sha256(Encoding.UTF8.GetBytes(a))),
                                                    Encoding.UTF8.GetBytes(Util.Sha256(Encoding.UTF8.GetBytes(b))));
    }

    /// <summary>POST /auth/steam: the Steam stand-in's ticket is "steam:&lt;steamId&gt;:&lt;personaName&gt;".</summary>
    static class Auth
    {
        internal const long SessionMs = 24L * 3600 * 1000;

        internal static Reply Steam(Ctx c)
        {
            var ticket = (c.Str("ticket") ?? "").Trim();
            if (ticket.Length == 0) throw new ApiException(400, "ticket_required", "A Steam ticket is required.");
            string text = Decode(ticket);
            if (text == null || !text.StartsWith("steam:", StringComparison.Ordinal))
                throw new ApiException(401, "ticket_invalid", "Ticket not accepted.");
            var rest = text.Substring(6);
            int colon = rest.IndexOf(':');
            string steamId = colon < 0 ? "" : rest.Substring(0, colon);
            string name = colon < 0 ? "" : rest.Substring(colon + 1);
            if (steamId.Length != 17 || !steamId.All(char.IsDigit) || name.Length == 0)
                throw new ApiException(401, "ticket_invalid", "Ticket not accepted.");
            var claimed = (c.Str("steamId") ?? "").Trim();
            if (claimed.Length > 0 && claimed != steamId)
                throw new ApiException(401, "ticket_invalid", "Ticket belongs to another account.");

            var now = Util.Now;
            var u = Store.UserOf(steamId);
            if (u == null) Store.S.Users[steamId] = u = new User { SteamId = steamId, FirstSeen = now };
            if (u.Banned && u.BannedUntil > 0 && u.BannedUntil <= now) u.Banned = false;
            if (u.Banned)
                throw new ApiException(403, "banned", "This account is banned.", new JObject { ["until"] = u.BannedUntil, ["reason"] = u.BanReason });
            u.Name = name;
            u.LastSeen = now;
            foreach (var k in Store.S.Sessions.Where(kv => kv.Value.ExpiresAt <= now).Select(kv => kv.Key).ToList())
                Store.S.Sessions.Remove(k);
            var token = Util.RandomHex(32);
            var s = new Session { SteamId = steamId, ExpiresAt = now + SessionMs };
            Store.S.Sessions[token] = s;
            Store.Save();
            return Reply.Of(new JObject
            {
                ["token"] = token, ["expiresAt"] = s.ExpiresAt, ["level"] = s.Level,
                ["steamId"] = steamId, ["personaName"] = name,
            });
        }

        /// <summary>Hex first, then base64; null when neither gives UTF-8 text.</summary>
        static string Decode(string t)
        {
            try
            {
                if (t.Length % 2 == 0 && t.All(Uri.IsHexDigit))
                {
                    var s = Encoding.UTF8.GetString(Convert.FromHexString(t));
                    if (s.StartsWith("steam:", StringComparison.Ordinal)) return s;
                }
            }
            catch { }
            try { return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(t)); }
            catch { return null; }
        }
    }
}
