// Stands in for the online catalogue's server: moderation (status, unlock with the server's own
// password, reports, content actions, content listing with facets, statistics, featured picks)
// and the news.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace OnlineServer
{
    static class Mod
    {
        const int MaxAttempts = 5;
        const long LockMs = 30 * 60 * 1000L;
        const long TokenMs = 3600 * 1000L;
        internal static readonly string[] FeaturedKinds = { "map", "biome", "asset", "item", "npc" };

        // Unlocks live in memory only: after a restart every moderator unlocks again.
        static readonly Dictionary<string, (string steamId, long expiresAt)> Tokens = new Dictionary<string, (string, long)>();
        static readonly Dictionary<string, (int failures, long lockedUntil)> Attempts = new Dictionary<string, (int, long)>();

        static bool Enabled => Program.ModPassword.Length > 0;

        internal static bool TokenValid(string token, string steamId) =>
            !string.IsNullOrEmpty(token) && Tokens.TryGetValue(token, out var t) && t.steamId == steamId && t.expiresAt > Util.Now;

        static int LockedForSec(string steamId) =>
            Attempts.TryGetValue(steamId, out var a) && a.lockedUntil > Util.Now ? (int)((a.lockedUntil - Util.Now + 999) / 1000) : 0;

        static void RequireUnlocked(Ctx c)
        {
            c.NeedUser();
            if (!c.IsModerator) throw new ApiException(403, "not_moderator", "This Steam account is not a moderator.");
            if (c.Session.Level != "ticket") throw new ApiException(403, "mod_ticket_required", "Moderation needs a Steam ticket session.");
            if (!Enabled) throw new ApiException(403, "mod_disabled", "No moderator password is set on the server.");
            if (string.IsNullOrEmpty(c.ModToken)) throw new ApiException(401, "mod_token_required", "Unlock moderation first.");
            if (!TokenValid(c.ModToken, c.User.SteamId)) throw new ApiException(401, "mod_token_invalid", "The unlock has expired.");
        }

        internal static Reply Route(Ctx c)
        {
            var s = c.Seg;
            string m = c.Method;
            var u = c.NeedUser();
            if (s.Length == 2 && s[1] == "status" && m == "GET")
                return Reply.Of(new JObject
                {
                    ["moderator"] = c.IsModerator, ["enabled"] = Enabled, ["levelOk"] = c.Session.Level == "ticket",
                    ["level"] = c.Session.Level, ["requiredLevel"] = "ticket", ["lockedForSec"] = LockedForSec(u.SteamId),
                    ["unlocked"] = c.ModUnlocked,
                    ["attemptsLeft"] = LockedForSec(u.SteamId) > 0 ? 0 : MaxAttempts - (Attempts.TryGetValue(u.SteamId, out var a) ? a.failures : 0),
                });
            if (s.Length == 2 && s[1] == "unlock" && m == "POST") return Unlock(c);
            if (s.Length == 2 && s[1] == "lock" && m == "POST")
            {
                if (c.ModToken.Length > 0) Tokens.Remove(c.ModToken);
                return Reply.Of(new JObject { ["unlocked"] = false });
            }
            RequireUnlocked(c);
            if (s.Length == 2 && s[1] == "reports" && m == "GET") return Reports(c);
            if (s.Length == 4 && s[1] == "reports" && s[3] == "resolve" && m == "POST")
            {
                var r = long.TryParse(s[2], out long rid) ? Store.S.Reports.FirstOrDefault(x => x.Id == rid) : null;
                if (r == null) throw new ApiException(404, "not_found", "No such report.");
                if (!r.Resolved) { r.Resolved = true; r.ResolvedAt = Util.Now; r.ResolvedBy = u.SteamId; Store.Save(); }
                return Reply.Of(new JObject { ["id"] = r.Id, ["resolved"] = true });
            }
            if (s.Length == 4 && s[1] == "contents" && m == "POST") return Act(c, s[2], s[3]);
            if (s.Length == 2 && s[1] == "contents" && m == "GET") return Contents(c);
            if (s.Length == 2 && s[1] == "stats" && m == "GET") return Stats(c);
            if (s.Length == 2 && s[1] == "featured" && m == "GET")
            {
                var all = new JObject();
                foreach (var k in FeaturedKinds) all[k] = FeaturedJson(k);
                return Reply.Of(new JObject { ["featured"] = all });
            }
            if (s.Length == 3 && s[1] == "featured" && m == "PUT") return SetFeatured(c, s[2]);
            if (s.Length >= 2 && s[1] == "news") return ModNews(c);
            throw new ApiException(404, "not_found", "No such path.");
        }

        static Reply Unlock(Ctx c)
        {
            var u = c.User;
            if (!c.IsModerator) throw new ApiException(403, "not_moderator", "This Steam account is not a moderator.");
            if (c.Session.Level != "ticket") throw new ApiException(403, "mod_ticket_required", "Moderation needs a Steam ticket session.");
            if (!Enabled) throw new ApiException(403, "mod_disabled", "No moderator password is set on the server.");
            int locked = LockedForSec(u.SteamId);
            if (locked > 0) throw new ApiException(423, "mod_locked", "Too many failed attempts.", new JObject { ["retryAfterSec"] = locked });
            var given = c.Str("moderatorPassword") ?? "";
            if (!Program.FixedEquals(given, Program.ModPassword))
            {
                Attempts.TryGetValue(u.SteamId, out var a);
                if (a.lockedUntil > 0 && a.lockedUntil <= Util.Now) a = (0, 0);
                a.failures++;
                if (a.failures >= MaxAttempts)
                {
                    Attempts[u.SteamId] = (0, Util.Now + LockMs);
                    throw new ApiException(423, "mod_locked", "Too many failed attempts.", new JObject { ["retryAfterSec"] = (int)(LockMs / 1000), ["attemptsLeft"] = 0 });
                }
                Attempts[u.SteamId] = a;
                throw new ApiException(403, "mod_password_invalid", "Wrong moderator password.", new JObject { ["attemptsLeft"] = MaxAttempts - a.failures });
            }
            Attempts.Remove(u.SteamId);
            foreach (var k in Tokens.Where(t => t.Value.expiresAt <= Util.Now).Select(t => t.Key).ToList()) Tokens.Remove(k);
            var token = Util.RandomHex(32);
            long exp = Util.Now + TokenMs;
            Tokens[token] = (u.SteamId, exp);
            return Reply.Of(new JObject { ["modToken"] = token, ["expiresAt"] = exp });
        }

        static JToken ModPrivateJson(Content x) => x.ModPrivate == null ? (JToken)JValue.CreateNull()
            : new JObject { ["at"] = x.ModPrivate.At, ["reason"] = x.ModPrivate.Reason, ["by"] = x.ModPrivate.By };

        static bool Trusted(string steamId)
        {
            var u = Store.UserOf(steamId);
            return u != null && (Util.Now - u.FirstSeen > 7 * 24 * 3600 * 1000L
                                 || Store.S.Contents.Values.Any(x => x.Owner == steamId && x.Status == "active"));
        }

        static Reply Reports(Ctx c)
        {
            int limit = Math.Max(1, Math.Min(2000, c.Int("limit", 500)));
            bool all = c.Q["all"] == "1";
            var list = Store.S.Reports.Where(r => all || !r.Resolved).OrderByDescending(r => r.CreatedAt).Take(limit);
            var arr = new JArray();
            foreach (var r in list)
            {
                var x = Store.Find(r.ContentId);
                arr.Add(new JObject
                {
                    ["id"] = r.Id, ["contentId"] = r.ContentId, ["type"] = x?.Type ?? "map", ["title"] = x?.Title ?? r.ContentId,
                    ["status"] = x?.Status ?? "removed", ["visibility"] = x?.Visibility ?? "", ["owner"] = x?.Owner ?? "",
                    ["ownerName"] = Store.NameOf(x?.Owner), ["modPrivate"] = x != null ? ModPrivateJson(x) : JValue.CreateNull(),
                    ["reason"] = r.Reason, ["text"] = r.Text, ["createdAt"] = r.CreatedAt, ["resolved"] = r.Resolved,
                    ["reporter"] = r.Reporter, ["reporterName"] = Store.NameOf(r.Reporter), ["reporterTrusted"] = Trusted(r.Reporter),
                });
            }
            return Reply.Of(new JObject
            {
                ["reports"] = arr, ["open"] = Store.S.Reports.Count(r => !r.Resolved), ["total"] = Store.S.Reports.Count,
            });
        }

        static Reply Act(Ctx c, string id, string action)
        {
            var x = Store.Find(id);
            if (x == null) throw new ApiException(404, "not_found", "No such content.");
            var reason = (c.Str("reason") ?? "").Trim();
            string prev = x.Status, prevVis = x.Visibility;
            int resolved = 0;
            int ResolveAll()
            {
                int n = 0;
                foreach (var r in Store.S.Reports.Where(r => r.ContentId == x.Id && !r.Resolved))
                { r.Resolved = true; r.ResolvedAt = Util.Now; r.ResolvedBy = c.User.SteamId; n++; }
                return n;
            }
            switch (action)
            {
                case "hide": x.Status = "hidden"; x.HiddenBy = "mod"; resolved = ResolveAll(); break;
                case "restore": x.Status = "active"; x.HiddenBy = ""; break;
                case "approve": x.Status = "active"; x.HiddenBy = ""; resolved = ResolveAll(); break;
                case "remove": x.Status = "removed"; resolved = ResolveAll(); break;
                case "dismiss": resolved = ResolveAll(); break;
                case "private":
                    x.Visibility = "unlisted";
                    x.ModPrivate = new ModMark { At = Util.Now, Reason = reason, By = c.User.SteamId };
                    resolved = ResolveAll();
                    break;
                case "public":
                    if (x.ModPrivate == null && x.Visibility != "public")
                        throw new ApiException(409, "owner_private", "The creator made this private themselves.");
                    x.ModPrivate = null;
                    x.Visibility = "public";
                    break;
                default: throw new ApiException(404, "not_found", "Unknown action " + action + ".");
            }
            x.UpdatedAt = Util.Now;
            Store.Save();
            return Reply.Of(new JObject
            {
                ["id"] = x.Id, ["status"] = x.Status, ["previous"] = prev, ["visibility"] = x.Visibility,
                ["previousVisibility"] = prevVis, ["reportsResolved"] = resolved, ["modPrivate"] = ModPrivateJson(x),
            });
        }

        static string VisClass(Content x) => x.ModPrivate != null ? "mod_private" : x.Visibility == "public" ? "public" : "private";

        static long StoredBytes(Content x) =>
            x.Revisions.SelectMany(r => r.Files).GroupBy(f => f.Sha256).Sum(g => g.First().Size);

        static Reply Contents(Ctx c)
        {
            int limit = Math.Max(1, Math.Min(200, c.Int("limit", 24)));
            int offset = Math.Max(0, c.Int("offset", 0));
            var q = (c.Q["q"] ?? "").Trim();
            var owner = (c.Q["owner"] ?? "").Trim();
            var open = Store.S.Reports.Where(r => !r.Resolved).GroupBy(r => r.ContentId).ToDictionary(g => g.Key, g => g.Count());
            int Open(Content x) => open.TryGetValue(x.Id, out int n) ? n : 0;
            var baseSet = Store.S.Contents.Values.Where(x =>
                (owner.Length == 0 || x.Owner == owner)
                && (q.Length == 0 || x.Id.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || x.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || x.Owner == q || Store.NameOf(x.Owner).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            string type = c.Q["type"] ?? "", vis = c.Q["vis"] ?? "", status = c.Q["status"] ?? "";
            bool reported = c.Q["reported"] == "1";
            var set = baseSet.Where(x => (type.Length == 0 || x.Type == type || type == "map" && x.Type == "biome")
                                         && (vis.Length == 0 || VisClass(x) == vis)
                                         && (status.Length == 0 || x.Status == status)
                                         && (!reported || Open(x) > 0));
            var quota = new Dictionary<string, long>();
            long OwnerBytes(string o)
            {
                if (!quota.TryGetValue(o, out long b))
                    quota[o] = b = Store.S.Contents.Values.Where(x => x.Owner == o && x.Status != "removed")
                                        .SelectMany(x => x.Revisions.SelectMany(r => r.Files)).GroupBy(f => f.Sha256).Sum(g => g.First().Size);
                return b;
            }
            switch (c.Q["sort"] ?? "updated")
            {
                case "created": set = set.OrderByDescending(x => x.CreatedAt); break;
                case "downloads": set = set.OrderByDescending(x => x.Downloads); break;
                case "reports": set = set.OrderByDescending(Open).ThenByDescending(x => x.UpdatedAt); break;
                case "title": set = set.OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase); break;
                case "size": set = set.OrderByDescending(x => x.Latest?.UnpackedSize ?? 0); break;
                case "stored": set = set.OrderByDescending(StoredBytes); break;
                default: set = set.OrderByDescending(x => x.UpdatedAt); break;
            }
            var list = set.ToList();
            JObject Count(IEnumerable<string> keys)
            {
                var o = new JObject();
                foreach (var g in keys.GroupBy(k => k).OrderBy(g => g.Key)) o[g.Key] = g.Count();
                return o;
            }
            return Reply.Of(new JObject
            {
                ["items"] = new JArray(list.Skip(offset).Take(limit).Select(x => (object)new JObject
                {
                    ["id"] = x.Id, ["type"] = x.Type, ["title"] = x.Title, ["status"] = x.Status, ["visibility"] = x.Visibility,
                    ["owner"] = x.Owner, ["ownerName"] = Store.NameOf(x.Owner), ["rev"] = x.Latest?.Rev ?? 0, ["openReports"] = Open(x),
                    ["downloads"] = x.Downloads, ["updatedAt"] = x.UpdatedAt, ["createdAt"] = x.CreatedAt, ["hasThumb"] = x.Latest?.Thumb != null,
                    ["size"] = x.Latest?.UnpackedSize ?? 0, ["files"] = x.Latest?.Files.Count ?? 0, ["revisions"] = x.Revisions.Count,
                    ["storedBytes"] = StoredBytes(x), ["ownerBytes"] = OwnerBytes(x.Owner), ["modPrivate"] = ModPrivateJson(x),
                }).ToArray()),
                ["total"] = list.Count,
                ["facets"] = new JObject
                {
                    ["type"] = Count(baseSet.Select(x => x.Type)), ["vis"] = Count(baseSet.Select(VisClass)),
                    ["status"] = Count(baseSet.Select(x => x.Status)), ["reported"] = baseSet.Count(x => Open(x) > 0),
                },
                ["owners"] = new JArray(baseSet.GroupBy(x => x.Owner).OrderByDescending(g => g.Count()).Take(50).Select(g => (object)new JObject
                {
                    ["id"] = g.Key, ["name"] = Store.NameOf(g.Key), ["count"] = g.Count(), ["bytes"] = OwnerBytes(g.Key),
                }).ToArray()),
                ["quotaPerAuthorBytes"] = Catalog.QuotaBytes,
            });
        }

        // ------------------------------------------------------------------ featured

        static FeaturedSet FeaturedOf(string kind) =>
            Store.S.Featured.TryGetValue(kind, out var f) ? f : new FeaturedSet();

        static bool Shown(Content x) => x != null && x.Status == "active" && x.Visibility == "public" && x.Latest != null;

        static JObject FeaturedJson(string kind)
        {
            var f = FeaturedOf(kind);
            return new JObject
            {
                ["mode"] = f.Mode,
                ["picks"] = new JArray(f.Ids.Select(id =>
                {
                    var x = Store.Find(id);
                    return (object)new JObject
                    {
                        ["id"] = id, ["title"] = x?.Title ?? "", ["status"] = x?.Status ?? "removed",
                        ["visibility"] = x?.Visibility ?? "", ["shown"] = Shown(x),
                    };
                }).ToArray()),
            };
        }

        static Reply SetFeatured(Ctx c, string kind)
        {
            if (!FeaturedKinds.Contains(kind)) throw new ApiException(400, "invalid_request", "kind must be one of " + string.Join(", ", FeaturedKinds) + ".");
            var f = FeaturedOf(kind);
            var mode = c.Str("mode");
            if (mode != null)
            {
                if (mode != "auto" && mode != "manual" && mode != "mixed") throw new ApiException(400, "invalid_request", "mode must be auto, manual or mixed.");
                f.Mode = mode;
            }
            if (c.Json["ids"] is JArray ids)
            {
                var list = new List<string>();
                foreach (var t in ids)
                {
                    var id = t.ToString().Trim().ToLowerInvariant();
                    var x = Store.Find(id);
                    if (x == null || !(x.Type == kind || kind == "map" && x.Type == "biome")) throw new ApiException(404, "not_found", "No " + kind + " " + id + ".");
                    if (!list.Contains(id)) list.Add(id);
                }
                if (list.Count > 12) throw new ApiException(400, "invalid_request", "At most 12 picks.");
                f.Ids = list;
            }
            Store.S.Featured[kind] = f;
            Store.Save();
            return Reply.Of(new JObject { ["featured"] = FeaturedJson(kind) });
        }

        internal static Reply FeaturedPublic(Ctx c)
        {
            var all = new JObject();
            foreach (var k in FeaturedKinds)
            {
                var f = FeaturedOf(k);
                all[k] = new JObject
                {
                    ["mode"] = f.Mode,
                    ["items"] = new JArray(f.Ids.Select(Store.Find).Where(Shown).Select(x => (object)Catalog.Item(c, x, false)).ToArray()),
                };
            }
            return Reply.Of(new JObject { ["featured"] = all });
        }

        // ------------------------------------------------------------------ news

        static JObject NewsJson(NewsItem n) => new JObject
        {
            ["id"] = n.Id, ["kind"] = n.Kind, ["titleDe"] = n.TitleDe, ["titleEn"] = n.TitleEn, ["textDe"] = n.TextDe,
            ["textEn"] = n.TextEn, ["version"] = n.Version, ["url"] = n.Url, ["active"] = n.Active, ["createdAt"] = n.CreatedAt,
        };

        internal static Reply NewsPublic(Ctx c)
        {
            var fv = c.Q["forgeVersion"];
            var list = Store.S.News.Where(n => n.Active && (n.Kind != "update" || string.IsNullOrEmpty(fv) || string.IsNullOrEmpty(n.Version)
                                                            || Util.CompareVersion(n.Version, fv) > 0))
                                   .OrderByDescending(n => n.CreatedAt).ThenByDescending(n => n.Id);
            return Reply.Of(new JObject { ["news"] = new JArray(list.Select(n => (object)NewsJson(n)).ToArray()) });
        }

        static void ApplyNews(NewsItem n, JObject b)
        {
            string S(string k, int max)
            {
                var v = b.Value<string>(k);
                return v == null ? null : v.Length > max ? v.Substring(0, max) : v;
            }
            if (b["kind"] != null)
            {
                var k = (S("kind", 16) ?? "").Trim();
                n.Kind = k.Length == 0 ? "motd" : k;
            }
            if (b["titleDe"] != null) n.TitleDe = S("titleDe", 200) ?? "";
            if (b["titleEn"] != null) n.TitleEn = S("titleEn", 200) ?? "";
            if (b["textDe"] != null) n.TextDe = S("textDe", 4000) ?? "";
            if (b["textEn"] != null) n.TextEn = S("textEn", 4000) ?? "";
            if (b["version"] != null) n.Version = S("version", 32);
            if (b["url"] != null) n.Url = S("url", 500);
            if (b["active"] != null) n.Active = b.Value<bool?>("active") ?? n.Active;
        }

        static Reply ModNews(Ctx c)
        {
            var s = c.Seg;
            string m = c.Method;
            if (s.Length == 2 && m == "GET")
                return Reply.Of(new JObject { ["news"] = new JArray(Store.S.News.OrderByDescending(n => n.CreatedAt).ThenByDescending(n => n.Id).Select(n => (object)NewsJson(n)).ToArray()) });
            if (s.Length == 2 && m == "POST")
            {
                var n = new NewsItem { Id = Store.S.NextNewsId, CreatedAt = Util.Now };
                ApplyNews(n, c.Json);
                if (string.IsNullOrWhiteSpace(n.TitleDe) && string.IsNullOrWhiteSpace(n.TitleEn)) throw new ApiException(400, "invalid_request", "A title is required.");
                Store.S.NextNewsId++;
                Store.S.News.Add(n);
                Store.Save();
                return Reply.Of(new JObject { ["news"] = NewsJson(n) });
            }
            if (s.Length == 3)
            {
                var n = long.TryParse(s[2], out long id) ? Store.S.News.FirstOrDefault(x => x.Id == id) : null;
                if (n == null) throw new ApiException(404, "not_found", "No such news item.");
                if (m == "GET") return Reply.Of(new JObject { ["news"] = NewsJson(n) });
                if (m == "PATCH" || m == "PUT")
                {
                    ApplyNews(n, c.Json);
                    Store.Save();
                    return Reply.Of(new JObject { ["news"] = NewsJson(n) });
                }
                if (m == "DELETE")
                {
                    Store.S.News.Remove(n);
                    Store.Save();
                    return Reply.Of(new JObject { ["id"] = n.Id, ["deleted"] = true });
                }
            }
            throw new ApiException(404, "not_found", "No such path.");
        }

        // ------------------------------------------------------------------ statistics

        static Reply Stats(Ctx c)
        {
            long now = Util.Now, day = 24 * 3600 * 1000L;
            var all = Store.S.Contents.Values.ToList();
            var contents = new JObject();
            foreach (var k in new[] { "map", "biome", "expedition", "asset", "item", "npc" })
            {
                var ks = all.Where(x => x.Type == k).ToList();
                contents[k] = new JObject
                {
                    ["public"] = ks.Count(x => x.Status == "active" && VisClass(x) == "public"),
                    ["private"] = ks.Count(x => x.Status == "active" && VisClass(x) == "private"),
                    ["modPrivate"] = ks.Count(x => x.Status == "active" && VisClass(x) == "mod_private"),
                    ["hidden"] = ks.Count(x => x.Status == "hidden"), ["removed"] = ks.Count(x => x.Status == "removed"),
                    ["pending"] = ks.Count(x => x.Status == "pending_review"),
                };
            }
            var users = Store.S.Users.Values.ToList();
            var plays = Store.S.PlayLog;
            var referenced = new HashSet<string>(all.SelectMany(x => x.Revisions.SelectMany(r => r.Files.Select(f => f.Sha256))));
            foreach (var l in Store.S.Lobbies.Values) if (l.Scatter?.Value<string>("sha256") is string ss) referenced.Add(ss);
            int blobs = 0, orphans = 0;
            long blobBytes = 0;
            foreach (var f in Directory.EnumerateFiles(Store.BlobDir, "*", SearchOption.AllDirectories))
            {
                blobs++;
                blobBytes += new FileInfo(f).Length;
                if (!referenced.Contains(Path.GetFileName(f))) orphans++;
            }
            long uploadBytes = Directory.EnumerateFiles(Store.UploadDir).Sum(f => new FileInfo(f).Length);
            var live = all.Where(x => x.Status != "removed" && x.Latest != null).ToList();
            var latest = new JObject();
            foreach (var g in live.GroupBy(x => x.Type))
                latest[g.Key] = new JObject { ["count"] = g.Count(), ["bytes"] = g.Sum(x => x.Latest.Size), ["unpackedBytes"] = g.Sum(x => x.Latest.UnpackedSize) };

            var exp = Store.S.ExpStarts;
            var runs = exp.Where(e => !e.ModTest).ToList();
            var stageKinds = runs.SelectMany(e => e.Stages.OfType<JObject>()).ToList();
            var expJson = new JObject
            {
                ["runs"] = runs.Count, ["runs24h"] = runs.Count(e => now - e.At < day), ["runs7d"] = runs.Count(e => now - e.At < 7 * day),
                ["solo"] = runs.Count(e => e.Mode == "solo"), ["lobby"] = runs.Count(e => e.Mode == "lobby"),
                ["resumed"] = runs.Count(e => e.StartStage > 0), ["players"] = runs.Sum(e => e.Players),
                ["maxPlayers"] = runs.Count == 0 ? 0 : runs.Max(e => e.Players), ["hosts"] = runs.Select(e => e.User).Distinct().Count(),
                ["stages"] = stageKinds.Count, ["maxStages"] = runs.Count == 0 ? 0 : runs.Max(e => e.Stages.Count),
                ["modTests"] = exp.Count(e => e.ModTest),
                ["avgPlayers"] = runs.Count == 0 ? 0 : Math.Round(runs.Average(e => e.Players), 2),
                ["avgStages"] = runs.Count == 0 ? 0 : Math.Round(runs.Average(e => e.Stages.Count), 2),
                ["kinds"] = new JObject
                {
                    ["workshop"] = stageKinds.Count(s => s.Value<string>("kind") == "workshop"),
                    ["vanilla"] = stageKinds.Count(s => s.Value<string>("kind") == "vanilla"),
                    ["local"] = stageKinds.Count(s => s.Value<string>("kind") == "local"),
                },
                ["codes"] = new JObject { ["total"] = Store.S.Codes.Count, ["uses"] = Store.S.Codes.Values.Sum(k => k.Uses) },
                ["lastAt"] = runs.Count == 0 ? 0 : runs.Max(e => e.At),
                ["topBiomes"] = new JArray(runs.SelectMany(e => e.Stages.OfType<JObject>().Where(s => s.Value<string>("kind") == "workshop")
                                                                  .Select(s => (id: s.Value<string>("id") ?? "", run: e)))
                    .GroupBy(p => p.id).OrderByDescending(g => g.Count()).Take(10).Select(g =>
                    {
                        var x = Store.Find(g.Key);
                        return (object)new JObject
                        {
                            ["id"] = g.Key, ["title"] = x?.Title ?? g.Key, ["owner"] = Store.NameOf(x?.Owner),
                            ["stages"] = g.Count(), ["runs"] = g.Select(p => p.run).Distinct().Count(),
                        };
                    }).ToArray()),
                ["topVanilla"] = new JArray(stageKinds.Where(s => s.Value<string>("kind") == "vanilla").GroupBy(s => s.Value<string>("piece") ?? "")
                    .OrderByDescending(g => g.Count()).Take(10).Select(g => (object)new JObject { ["piece"] = g.Key, ["stages"] = g.Count() }).ToArray()),
            };

            return Reply.Of(new JObject
            {
                ["contents"] = contents,
                ["users"] = new JObject
                {
                    ["total"] = users.Count, ["ticket"] = users.Count, ["banned"] = users.Count(u => u.Banned),
                    ["active24h"] = users.Count(u => now - u.LastSeen < day), ["active7d"] = users.Count(u => now - u.LastSeen < 7 * day),
                    ["new7d"] = users.Count(u => now - u.FirstSeen < 7 * day),
                    ["creators"] = all.Where(x => x.Status != "removed").Select(x => x.Owner).Distinct().Count(),
                },
                ["plays"] = new JObject
                {
                    ["total"] = all.Sum(x => x.Plays), ["solo"] = plays.Count(p => p.Mode == "solo"), ["lobby"] = plays.Count(p => p.Mode == "lobby"),
                    ["players"] = plays.Select(p => p.User).Distinct().Count(),
                    ["players24h"] = plays.Where(p => now - p.At < day).Select(p => p.User).Distinct().Count(),
                    ["starts24h"] = plays.Count(p => now - p.At < day),
                },
                ["downloads"] = new JObject { ["total"] = all.Sum(x => x.Downloads) },
                ["storage"] = new JObject
                {
                    ["latestBytes"] = live.Sum(x => x.Latest.Size), ["latestUnpackedBytes"] = live.Sum(x => x.Latest.UnpackedSize),
                    ["revisions"] = all.Sum(x => x.Revisions.Count), ["revisionBytes"] = all.Sum(x => x.Revisions.Sum(r => r.Size)),
                    ["files"] = blobs, ["fileBytes"] = blobBytes, ["storedBytes"] = blobBytes + uploadBytes, ["orphans"] = orphans,
                    ["latest"] = latest,
                },
                ["topPlayed"] = new JArray(all.Where(x => x.Plays > 0 && x.Status != "removed").OrderByDescending(x => x.Plays).Take(10).Select(x => (object)new JObject
                {
                    ["id"] = x.Id, ["title"] = x.Title, ["owner"] = Store.NameOf(x.Owner), ["plays"] = x.Plays,
                    ["downloads"] = x.Downloads, ["private"] = x.Visibility != "public",
                }).ToArray()),
                ["lobbies"] = new JObject { ["list"] = new JArray(Lobbies.Live().Select(l => (object)Lobbies.StatsJson(l)).ToArray()) },
                ["expeditions"] = expJson,
            });
        }
    }
}
