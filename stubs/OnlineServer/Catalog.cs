// Stands in for the online catalogue's server: catalogue lists, search and detail, publishing
// (compare, upload, finalize), manifests, files, thumbnails, votes, reports, subscriptions,
// download and play counters, /me and /resolve.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace OnlineServer
{
    static class Catalog
    {
        internal const long MaxPacked = 150L * 1024 * 1024;
        internal const long MaxUnpacked = 500L * 1024 * 1024;
        internal const long MaxFile = 150L * 1024 * 1024;
        internal const int MaxTexturePx = 2048;
        internal const int MaxModelTriangles = 100000;
        internal const long QuotaBytes = 1024L * 1024 * 1024;
        internal const long DailyBytes = 1024L * 1024 * 1024;
        const long UploadTtlMs = 3600 * 1000L;

        static readonly string[] Types = { "map", "biome", "asset", "item", "npc", "expedition" };
        static readonly HashSet<string> AllowedExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".json", ".gltf", ".obj", ".mtl", ".md", ".txt", ".png", ".jpg", ".jpeg", ".glb", ".ogg", ".wav", ".mp3", ".fbx", ".tga", ".bin", ".pmfc"
        };
        static readonly string[] ModelExt = { ".glb", ".gltf", ".obj", ".fbx" };
        internal static readonly string[] Reasons = { "broken", "license", "offensive", "malware", "other" };

        // ------------------------------------------------------------------ access

        static bool Compatible(string a, string b) => a == b || (a == "map" || a == "biome") && (b == "map" || b == "biome");

        /// <summary>Who may see a content: owner and moderators always (removed ones only moderators),
        /// others only active ones that are public or opened by a grant.</summary>
        internal static bool CanSee(Ctx c, Content x)
        {
            if (x == null || x.Latest == null && x.Type != "expedition") return false;
            if (x.Status == "removed") return c.IsModerator;
            if (c.IsModerator || c.User != null && c.User.SteamId == x.Owner) return true;
            if (x.Status != "active") return false;
            return x.Visibility == "public" || Lobbies.HasGrant(c, x.Id);
        }

        static Content Visible(Ctx c, string type, string id)
        {
            var x = Store.Find(id);
            if (x == null || !Compatible(x.Type, type) || !CanSee(c, x)) throw new ApiException(404, "not_found", "No such content.");
            return x;
        }

        static Content Own(Ctx c, string type, string id)
        {
            var u = c.NeedUser();
            var x = Store.Find(id);
            if (x == null || !Compatible(x.Type, type) || x.Status == "removed") throw new ApiException(404, "not_found", "No such content.");
            if (x.Owner != u.SteamId) throw new ApiException(403, "not_owner", "This belongs to another author.");
            return x;
        }

        internal static int Subs(Content x) =>
            Store.S.Users.Values.Count(u => u.Subs.Any(s => s.Id == x.Id));

        static (double avg, int count) VoteStats(Content x)
        {
            var v = x.Votes.Values.Where(n => n > 0).ToList();
            return (v.Count == 0 ? 0 : Math.Round(v.Average(), 2), v.Count);
        }

        internal static string ThumbUrl(Content x, int rev) => "/" + Util.Plural(x.Type) + "/" + Uri.EscapeDataString(x.Id) + "/thumb?rev=" + rev;

        // ------------------------------------------------------------------ JSON shapes

        internal static JObject Item(Ctx c, Content x, bool detail)
        {
            var r = x.Latest;
            string viewer = c.User?.SteamId;
            bool mine = viewer != null && viewer == x.Owner;
            var (avg, count) = VoteStats(x);
            var o = new JObject
            {
                ["id"] = x.Id, ["type"] = x.Type, ["title"] = x.Title, ["category"] = x.Category, ["difficulty"] = x.Difficulty,
                ["rev"] = r?.Rev ?? 0, ["sha256"] = r?.Pkg ?? "", ["cid"] = r?.Cid ?? "", ["size"] = r?.Size ?? 0,
                ["unpackedSize"] = r?.UnpackedSize ?? 0, ["files"] = r?.Files.Count ?? 0,
                ["thumbUrl"] = r?.Thumb != null ? ThumbUrl(x, r.Rev) : null,
                ["subs"] = Subs(x), ["downloads"] = x.Downloads, ["plays"] = x.Plays,
                ["createdAt"] = x.CreatedAt, ["updatedAt"] = x.UpdatedAt,
                ["visibility"] = x.Visibility, ["status"] = x.Status,
                ["play"] = r?.Play != null ? r.Play.DeepClone() : new JObject(),
                ["author"] = new JObject { ["name"] = Store.NameOf(x.Owner), ["steamId"] = x.Owner },
                ["mine"] = mine,
                ["votes"] = new JObject { ["avg"] = avg, ["count"] = count },
                ["tags"] = new JArray(x.Tags.ToArray()),
            };
            if (viewer != null) o["myVote"] = x.Votes.TryGetValue(viewer, out int v) ? v : 0;
            if (mine || c.IsModerator)
            {
                o["modPrivate"] = x.ModPrivate == null ? JValue.CreateNull()
                    : new JObject { ["at"] = x.ModPrivate.At, ["reason"] = x.ModPrivate.Reason };
                o["hiddenBy"] = x.HiddenBy;
            }
            if (detail)
            {
                o["description"] = x.Description;
                o["license"] = x.License;
                o["revisions"] = new JArray(x.Revisions.AsEnumerable().Reverse().Select(rv => (object)new JObject
                {
                    ["rev"] = rv.Rev, ["changelog"] = rv.Changelog, ["createdAt"] = rv.CreatedAt, ["sha256"] = rv.Pkg,
                    ["cid"] = rv.Cid, ["size"] = rv.Size, ["unpackedSize"] = rv.UnpackedSize, ["files"] = rv.Files.Count,
                }).ToArray());
                o["deps"] = r?.Deps != null ? r.Deps.DeepClone() : new JObject { ["models"] = new JArray(), ["items"] = new JArray() };
                o["credits"] = r?.Credits != null ? r.Credits.DeepClone() : new JArray();
            }
            return o;
        }

        static JObject Brief(Content x, bool mine)
        {
            var r = x.Latest;
            return new JObject
            {
                ["id"] = x.Id, ["type"] = x.Type, ["title"] = x.Title, ["rev"] = r?.Rev ?? 0, ["sha256"] = r?.Pkg ?? "",
                ["manifestSha"] = r?.Pkg ?? "", ["cid"] = r?.Cid ?? "", ["visibility"] = x.Visibility, ["status"] = x.Status,
                ["unpackedSize"] = r?.UnpackedSize ?? 0, ["files"] = r?.Files.Count ?? 0, ["size"] = r?.Size ?? 0, ["mine"] = mine,
            };
        }

        static JObject ManifestJson(Content x, Revision r) => new JObject
        {
            ["id"] = x.Id, ["cid"] = r.Cid, ["rev"] = r.Rev, ["title"] = x.Title, ["visibility"] = x.Visibility,
            ["sha256"] = r.Pkg, ["type"] = x.Type, ["totalSize"] = r.UnpackedSize,
            ["files"] = new JArray(r.Files.OrderBy(f => f.Path, StringComparer.Ordinal).Select(f => (object)new JObject
            {
                ["path"] = f.Path, ["sha256"] = f.Sha256, ["size"] = f.Size, ["mode"] = f.Mode,
            }).ToArray()),
        };

        // ------------------------------------------------------------------ /{p}…

        internal static Reply Catalogue(Ctx c, string type)
        {
            var s = c.Seg;
            string m = c.Method;
            if (s.Length == 1 && m == "GET") return List(c, type);
            if (s.Length < 2) throw new ApiException(405, "not_found", "Method not allowed here.");
            string id = s[1];
            if (s.Length == 2)
            {
                if (m == "GET") return Reply.Of(Item(c, Visible(c, type, id), true));
                if (m == "PATCH") return SetVisibility(c, type, id);
                if (m == "DELETE") return Delete(c, type, id);
            }
            if (s.Length == 3)
            {
                switch (s[2])
                {
                    case "vote" when m == "PUT": return Vote(c, type, id);
                    case "report" when m == "POST": return ReportIt(c, type, id);
                    case "downloaded" when m == "POST": return Downloaded(c, type, id);
                    case "played" when m == "POST" && (type == "map" || type == "biome"): return Played(c, type, id);
                    case "thumb" when m == "GET" || m == "HEAD": return Thumb(c, type, id);
                }
            }
            if (s.Length == 5 && s[2] == "revisions" && s[4] == "manifest" && m == "GET")
            {
                var x = Visible(c, type, id);
                var r = s[3] == "latest" ? x.Latest
                      : int.TryParse(s[3], out int rev) ? x.Revisions.FirstOrDefault(v => v.Rev == rev) : null;
                if (r == null) throw new ApiException(404, "not_found", "No such revision.");
                return Reply.Of(ManifestJson(x, r));
            }
            throw new ApiException(404, "not_found", "No such path.");
        }

        static Reply List(Ctx c, string type)
        {
            int limit = Math.Max(1, Math.Min(100, c.Int("limit", 48)));
            int page = Math.Max(1, c.Int("page", 1));
            bool mine = c.Q["mine"] == "1" || c.Q["mine"] == "true";
            var all = Store.S.Contents.Values.Where(x => x.Type == type && x.Latest != null);
            if (mine)
            {
                var u = c.NeedUser();
                all = all.Where(x => x.Owner == u.SteamId && x.Status != "removed");
            }
            else all = all.Where(x => x.Status == "active" && x.Visibility == "public");
            var q = (c.Q["q"] ?? "").Trim();
            if (q.Length > 0)
            {
                var words = q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                all = all.Where(x =>
                {
                    var hay = string.Join("\n", new[] { x.Id, x.Title, x.Description, Store.NameOf(x.Owner), x.Category }.Concat(x.Tags));
                    return words.All(w => hay.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
                });
            }
            var list = Sort(all, c.Q["sort"] ?? "popular").ToList();
            int pages = Math.Max(1, (list.Count + limit - 1) / limit);
            return Reply.Of(new JObject
            {
                ["items"] = new JArray(list.Skip((page - 1) * limit).Take(limit).Select(x => (object)Item(c, x, false)).ToArray()),
                ["page"] = page, ["pages"] = pages, ["total"] = list.Count, ["mine"] = mine,
            });
        }

        internal static double Score(Content x)
        {
            var (avg, count) = VoteStats(x);
            return x.Downloads + x.Plays + 2 * Subs(x) + avg * count;
        }

        static IEnumerable<Content> Sort(IEnumerable<Content> all, string sort)
        {
            switch (sort)
            {
                case "updated": return all.OrderByDescending(x => x.UpdatedAt);
                case "new": case "created": case "newest": return all.OrderByDescending(x => x.CreatedAt);
                case "downloads": return all.OrderByDescending(x => x.Downloads).ThenByDescending(x => x.UpdatedAt);
                case "plays": return all.OrderByDescending(x => x.Plays).ThenByDescending(x => x.UpdatedAt);
                case "rating": case "votes": return all.OrderByDescending(x => VoteStats(x).avg).ThenByDescending(x => VoteStats(x).count);
                case "title": return all.OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase);
                default: return all.OrderByDescending(Score).ThenByDescending(x => x.UpdatedAt);
            }
        }

        static Reply SetVisibility(Ctx c, string type, string id)
        {
            var x = Own(c, type, id);
            var want = c.Str("visibility");
            if (want != "public" && want != "unlisted" && want != "private") throw new ApiException(400, "invalid_request", "visibility must be public or unlisted.");
            want = want == "public" ? "public" : "unlisted";
            // Made private by moderation: public again only with a new revision.
            if (want == "public" && x.ModPrivate != null) want = "unlisted";
            if (x.Visibility != want) { x.Visibility = want; x.UpdatedAt = Util.Now; Store.Save(); }
            var o = new JObject { ["id"] = x.Id, ["visibility"] = x.Visibility };
            if (x.ModPrivate != null) o["modPrivate"] = new JObject { ["at"] = x.ModPrivate.At, ["reason"] = x.ModPrivate.Reason };
            return Reply.Of(o);
        }

        static Reply Delete(Ctx c, string type, string id)
        {
            var x = Own(c, type, id);
            x.Status = "removed";
            x.UpdatedAt = Util.Now;
            Store.Save();
            return Reply.Of(new JObject { ["id"] = x.Id, ["status"] = x.Status });
        }

        static Reply Vote(Ctx c, string type, string id)
        {
            var u = c.NeedUser();
            var x = Visible(c, type, id);
            if (x.Owner == u.SteamId) throw new ApiException(403, "own_content", "You cannot vote on your own content.");
            var t = c.Json["v"];
            if (t == null || t.Type != JTokenType.Integer || (int)t < 0 || (int)t > 5) throw new ApiException(400, "invalid_request", "v must be 0..5.");
            int v = (int)t;
            if (v == 0) x.Votes.Remove(u.SteamId); else x.Votes[u.SteamId] = v;
            Store.Save();
            var (avg, count) = VoteStats(x);
            return Reply.Of(new JObject { ["avg"] = avg, ["count"] = count, ["mine"] = v, ["counted"] = v > 0 });
        }

        static Reply ReportIt(Ctx c, string type, string id)
        {
            var u = c.NeedUser();
            var x = Visible(c, type, id);
            var reason = c.Str("reason") ?? "";
            if (!Reasons.Contains(reason)) throw new ApiException(400, "invalid_request", "reason must be one of " + string.Join(", ", Reasons) + ".");
            if (x.Owner == u.SteamId) throw new ApiException(403, "own_content", "You cannot report your own content.");
            var text = (c.Str("text") ?? "").Trim();
            if (text.Length > 1000) text = text.Substring(0, 1000);
            if (Store.S.Reports.Any(r => r.ContentId == x.Id && r.Reporter == u.SteamId && !r.Resolved))
                return Reply.Of(new JObject { ["duplicate"] = true });
            Store.S.Reports.Add(new Report { Id = Store.S.NextReportId++, ContentId = x.Id, Reporter = u.SteamId, Reason = reason, Text = text, CreatedAt = Util.Now });
            // Several players reporting hides the content until moderation looks at it.
            int reporters = Store.S.Reports.Where(r => r.ContentId == x.Id && !r.Resolved).Select(r => r.Reporter).Distinct().Count();
            if (reporters >= 3 && x.Status == "active") { x.Status = "hidden"; x.HiddenBy = "auto"; }
            Store.Save();
            return Reply.Of(new JObject { ["duplicate"] = false });
        }

        static Reply Downloaded(Ctx c, string type, string id)
        {
            var x = Visible(c, type, id);
            bool counted = c.User != null && x.DownloadedBy.Add(c.User.SteamId);
            if (counted) { x.Downloads++; Store.Save(); }
            return Reply.Of(new JObject { ["downloads"] = x.Downloads, ["counted"] = counted });
        }

        static Reply Played(Ctx c, string type, string id)
        {
            var x = Visible(c, type, id);
            var mode = c.Str("mode") == "lobby" ? "lobby" : "solo";
            bool counted = false;
            if (c.User != null)
            {
                long now = Util.Now;
                counted = !x.LastPlay.TryGetValue(c.User.SteamId, out long last) || now - last > 30 * 60 * 1000L;
                if (counted)
                {
                    x.LastPlay[c.User.SteamId] = now;
                    x.Plays++;
                    Store.S.PlayLog.Add(new PlayEvent { At = now, User = c.User.SteamId, Id = x.Id, Mode = mode });
                    if (Store.S.PlayLog.Count > 100000) Store.S.PlayLog.RemoveRange(0, Store.S.PlayLog.Count - 100000);
                    Store.Save();
                }
            }
            return Reply.Of(new JObject { ["plays"] = x.Plays, ["counted"] = counted });
        }

        static Reply Thumb(Ctx c, string type, string id)
        {
            var x = Visible(c, type, id);
            var rv = c.Q["rev"];
            var r = !string.IsNullOrEmpty(rv) && int.TryParse(rv, out int rev) && rev > 0 ? x.Revisions.FirstOrDefault(v => v.Rev == rev) : x.Latest;
            var f = r?.Thumb == null ? null : r.Files.FirstOrDefault(e => e.Path == r.Thumb);
            if (f == null || !Store.HasBlob(f.Sha256)) throw new ApiException(404, "not_found", "No thumbnail.");
            return Reply.File(Store.BlobPath(f.Sha256), f.Path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
        }

        // ------------------------------------------------------------------ files & manifests

        internal static Reply FileBlob(Ctx c, string sha)
        {
            sha = (sha ?? "").ToLowerInvariant();
            if (!Util.IsSha(sha)) throw new ApiException(400, "invalid_request", "sha256 expected.");
            if (!Store.HasBlob(sha)) throw new ApiException(404, "not_found", "No such file.");
            return Reply.File(Store.BlobPath(sha));
        }

        internal static Reply ManifestByPkg(Ctx c, string pkg)
        {
            pkg = (pkg ?? "").ToLowerInvariant();
            if (!Util.IsSha(pkg)) throw new ApiException(400, "invalid_request", "Package id expected.");
            foreach (var x in Store.S.Contents.Values.OrderBy(x => x.Status == "active" ? 0 : 1))
            {
                var r = x.Revisions.LastOrDefault(v => v.Pkg == pkg);
                if (r != null && CanSee(c, x)) return Reply.Of(ManifestJson(x, r));
            }
            throw new ApiException(404, "not_found", "No such package.");
        }

        // ------------------------------------------------------------------ /me, /resolve

        static long QuotaUsed(string steamId)
        {
            var seen = new HashSet<string>();
            long sum = 0;
            foreach (var x in Store.S.Contents.Values.Where(x => x.Owner == steamId && x.Status != "removed"))
                foreach (var f in x.Revisions.SelectMany(r => r.Files))
                    if (seen.Add(f.Sha256)) sum += f.Size;
            return sum;
        }

        static void RollDay(User u)
        {
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            if (u.DailyDate != today) { u.DailyDate = today; u.DailyBytes = 0; }
        }

        internal static Reply Me(Ctx c)
        {
            var u = c.NeedUser();
            var s = c.Seg;
            string m = c.Method;
            if (s.Length == 1 && m == "GET")
            {
                RollDay(u);
                long used = QuotaUsed(u.SteamId);
                return Reply.Of(new JObject
                {
                    ["steamId"] = u.SteamId, ["name"] = u.Name,
                    ["quota"] = new JObject { ["used"] = used, ["limit"] = QuotaBytes },
                    ["limits"] = new JObject
                    {
                        ["maxPackedBytes"] = MaxPacked, ["maxUnpackedBytes"] = MaxUnpacked, ["maxFileBytes"] = MaxFile,
                        ["maxTexturePx"] = MaxTexturePx, ["maxModelTriangles"] = MaxModelTriangles,
                        ["dailyBytes"] = DailyBytes, ["dailyUsedBytes"] = u.DailyBytes,
                        ["quotaBytes"] = QuotaBytes, ["quotaUsedBytes"] = used,
                    },
                    ["contents"] = new JArray(Store.S.Contents.Values.Where(x => x.Owner == u.SteamId).OrderBy(x => x.Id).Select(x => (object)new JObject
                    {
                        ["type"] = x.Type, ["id"] = x.Id, ["status"] = x.Status, ["visibility"] = x.Visibility,
                        ["rev"] = x.Latest?.Rev ?? 0, ["title"] = x.Title,
                    }).ToArray()),
                });
            }
            if (s.Length == 2 && s[1] == "votes" && m == "GET")
            {
                var votes = new JObject();
                foreach (var id in (c.Q["ids"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Take(200))
                {
                    var x = Store.Find(id.Trim());
                    votes[id.Trim()] = x != null && x.Votes.TryGetValue(u.SteamId, out int v) ? v : 0;
                }
                return Reply.Of(new JObject { ["votes"] = votes });
            }
            if (s.Length == 2 && s[1] == "subscriptions")
            {
                if (m == "PUT")
                {
                    var list = new List<SubRef>();
                    foreach (var t in c.Json["items"] as JArray ?? new JArray())
                    {
                        var type = t.Value<string>("type");
                        var id = (t.Value<string>("id") ?? "").Trim().ToLowerInvariant();
                        if (!Types.Contains(type) || id.Length == 0) throw new ApiException(400, "invalid_request", "items need type and id.");
                        if (!list.Any(r => r.Id == id)) list.Add(new SubRef { Type = type, Id = id });
                    }
                    u.Subs = list;
                    Store.Save();
                }
                else if (m != "GET") throw new ApiException(405, "not_found", "Method not allowed here.");
                return Reply.Of(new JObject
                {
                    ["items"] = new JArray(u.Subs.Select(r =>
                    {
                        var x = Store.Find(r.Id);
                        return (object)new JObject
                        {
                            ["type"] = r.Type, ["id"] = r.Id, ["status"] = x == null || !CanSee(c, x) ? "removed" : x.Status,
                            ["title"] = x?.Title ?? "", ["rev"] = x?.Latest?.Rev ?? 0,
                        };
                    }).ToArray()),
                });
            }
            if (s.Length == 2 && s[1] == "reports" && m == "GET")
            {
                var arr = new JArray();
                foreach (var x in Store.S.Contents.Values.Where(x => x.Owner == u.SteamId).OrderBy(x => x.Id))
                {
                    var reps = Store.S.Reports.Where(r => r.ContentId == x.Id).OrderByDescending(r => r.CreatedAt).ToList();
                    if (reps.Count == 0) continue;
                    arr.Add(new JObject
                    {
                        ["id"] = x.Id, ["type"] = x.Type, ["title"] = x.Title, ["status"] = x.Status, ["hiddenBy"] = x.HiddenBy,
                        ["open"] = reps.Count(r => !r.Resolved), ["total"] = reps.Count,
                        ["reports"] = new JArray(reps.Select(r => (object)new JObject
                        {
                            ["id"] = r.Id, ["reason"] = r.Reason, ["text"] = r.Text, ["createdAt"] = r.CreatedAt, ["resolved"] = r.Resolved,
                        }).ToArray()),
                    });
                }
                return Reply.Of(new JObject { ["contents"] = arr });
            }
            throw new ApiException(404, "not_found", "No such path.");
        }

        internal static Reply Resolve(Ctx c)
        {
            var results = new JArray();
            foreach (var t in (c.Json["refs"] as JArray ?? new JArray()).Take(200))
            {
                var id = t.Value<string>("id") ?? "";
                var sha = (t.Value<string>("sha256") ?? "").ToLowerInvariant();
                var x = Store.Find(id);
                var o = new JObject { ["type"] = t.Value<string>("type") ?? "", ["id"] = id };
                if (x == null || x.Latest == null) { o["status"] = "unknown"; o["size"] = 0; results.Add(o); continue; }
                var hit = sha.Length > 0 ? x.Revisions.LastOrDefault(r => r.Pkg == sha) : null;
                var r0 = hit ?? x.Latest;
                o["status"] = x.Status;
                o["size"] = r0.UnpackedSize;
                o["rev"] = x.Latest.Rev;
                o["sha256"] = x.Latest.Pkg;
                o["visibility"] = x.Visibility;
                o["known"] = hit != null;
                o["current"] = hit != null && hit == x.Latest;
                results.Add(o);
            }
            return Reply.Of(new JObject { ["results"] = results });
        }

        // ------------------------------------------------------------------ publishing

        internal static Reply Uploads(Ctx c)
        {
            var s = c.Seg;
            string m = c.Method;
            if (s.Length == 2 && s[1] == "compare" && m == "POST") return Compare(c);
            if (s.Length == 1 && m == "POST") return Create(c);
            if (s.Length == 2 && m == "PUT") return Put(c, s[1]);
            if (s.Length == 2 && m == "GET") return UploadState(c, s[1]);
            if (s.Length == 3 && s[2] == "finalize" && m == "POST") return Finalize(c, s[1]);
            throw new ApiException(404, "not_found", "No such path.");
        }

        static string TypeOf(Ctx c)
        {
            var t = (c.Str("type") ?? "").Trim().ToLowerInvariant();
            if (!Types.Contains(t)) throw new ApiException(400, "invalid_request", "type must be one of " + string.Join(", ", Types) + ".");
            return t;
        }

        static void CheckPath(string p)
        {
            if (string.IsNullOrEmpty(p) || p.Length > 400) throw new ApiException(422, "path_invalid", "Empty or overlong path.");
            if (p.StartsWith("/", StringComparison.Ordinal) || p.Length > 1 && p[1] == ':') throw new ApiException(422, "absolute_path", "Absolute path: " + p);
            if (p.Contains('\\') || p.Any(ch => ch < 0x20) || p.Split('/').Any(seg => seg.Length == 0 || seg == "." || seg == ".."))
                throw new ApiException(422, "path_invalid", "Invalid path: " + p);
        }

        static List<FileEntry> ParseFiles(JArray arr)
        {
            var list = new List<FileEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in arr)
            {
                var f = new FileEntry { Path = t.Value<string>("path") ?? "", Sha256 = (t.Value<string>("sha256") ?? "").ToLowerInvariant(), Size = t.Value<long?>("size") ?? -1 };
                CheckPath(f.Path);
                if (!Util.IsSha(f.Sha256) || f.Size < 0) throw new ApiException(400, "invalid_request", "Bad file entry: " + f.Path);
                if (!seen.Add(f.Path)) throw new ApiException(422, "path_invalid", "Duplicate path: " + f.Path);
                list.Add(f);
            }
            return list;
        }

        static JArray Have(IEnumerable<FileEntry> files) =>
            new JArray(files.Select(f => f.Sha256).Distinct().Where(Store.HasBlob).ToArray());

        static Content OwnDuplicate(string steamId, string type, string pkg, string onlyId = null) =>
            Store.S.Contents.Values.FirstOrDefault(x => x.Owner == steamId && x.Status != "removed" && Compatible(x.Type, type)
                && x.Latest != null && x.Latest.Pkg == pkg && (onlyId == null || x.Id == onlyId));

        static Reply Compare(Ctx c)
        {
            var u = c.NeedUser();
            var type = TypeOf(c);
            var files = ParseFiles(c.Json["files"] as JArray ?? new JArray());
            var dup = files.Count > 0 ? OwnDuplicate(u.SteamId, type, Util.ManifestSha(files)) : null;
            var o = new JObject { ["have"] = Have(files), ["duplicate"] = dup != null };
            if (dup != null) o["content"] = Brief(dup, true);
            return Reply.Of(o);
        }

        static string FreeId(string baseId)
        {
            for (int n = 2; n < 1000; n++)
            {
                var id = Util.NextId(baseId, n);
                if (Store.Find(id) == null) return id;
            }
            return baseId + "-" + Util.RandomHex(3);
        }

        static bool IdFree(string id, string steamId)
        {
            var x = Store.Find(id);
            return x == null || x.Owner == steamId && x.Status == "removed";
        }

        static Reply Create(Ctx c)
        {
            var u = c.NeedUser();
            var type = TypeOf(c);
            var sha = (c.Str("sha256") ?? "").ToLowerInvariant();
            if (!Util.IsSha(sha)) throw new ApiException(400, "invalid_request", "sha256 of the package expected.");
            long size = c.Json.Value<long?>("size") ?? -1;
            if (size <= 0) throw new ApiException(411, "length_required", "size of the package expected.");
            if (size > MaxPacked) throw new ApiException(413, "too_large", $"Package larger than {MaxPacked} bytes.");
            var meta = c.Json["meta"] as JObject ?? new JObject();
            var files = c.Json["files"] is JArray fa ? ParseFiles(fa) : null;
            RollDay(u);
            if (u.DailyBytes + size > DailyBytes) throw new ApiException(403, "quota_exceeded", "Daily upload volume reached.");
            if (QuotaUsed(u.SteamId) >= QuotaBytes) throw new ApiException(403, "quota_exceeded", "Storage quota full.");

            var up = new Upload { Id = Util.RandomHex(12), Owner = u.SteamId, Type = type, Sha256 = sha, Size = size, Meta = meta, Files = files, CreatedAt = Util.Now };
            var contentId = c.Str("contentId");
            if (!string.IsNullOrWhiteSpace(contentId))
            {
                var x = Store.Find(contentId.Trim());
                if (x == null || x.Status == "removed") throw new ApiException(404, "not_found", "No content " + contentId + ".");
                if (x.Owner != u.SteamId) throw new ApiException(403, "not_owner", "This belongs to another author.");
                if (!Compatible(x.Type, type)) throw new ApiException(400, "invalid_request", "Content " + x.Id + " is a " + x.Type + ".");
                if (files != null && x.Latest != null && x.Latest.Pkg == Util.ManifestSha(files))
                    return Reply.Of(new JObject { ["duplicate"] = true, ["content"] = Brief(x, true) });
                up.ContentId = x.Id;
            }
            else
            {
                var desired = (c.Str("desiredId") ?? "").Trim();
                string id = desired.Length > 0 ? (Util.ValidId(desired) ? desired : Util.SafeId(desired))
                          : Util.SafeId(meta.Value<string>("localId")) ?? Util.SafeId(meta.Value<string>("title"));
                id = id ?? type + "-" + Util.RandomHex(3);
                if (!IdFree(id, u.SteamId) || Store.S.Uploads.Values.Any(o => o.NewId == id && o.Owner != u.SteamId && o.State != "done" && Util.Now - o.CreatedAt < UploadTtlMs))
                    throw new ApiException(409, "id_taken", "The id " + id + " is already taken.", new JObject { ["suggestion"] = FreeId(id) });
                up.NewId = id;
            }
            Purge();
            Store.S.Uploads[up.Id] = up;
            Store.Save();
            return Reply.Of(new JObject { ["uploadId"] = up.Id, ["have"] = Have(files ?? new List<FileEntry>()), ["id"] = up.ContentId.Length > 0 ? up.ContentId : up.NewId });
        }

        static void Purge()
        {
            long now = Util.Now;
            foreach (var up in Store.S.Uploads.Values.ToList())
                if (up.State != "done" && now - up.CreatedAt > UploadTtlMs || now - up.CreatedAt > 24 * UploadTtlMs)
                {
                    Store.S.Uploads.Remove(up.Id);
                    try { File.Delete(Path.Combine(Store.UploadDir, up.Id + ".bin")); } catch { }
                }
        }

        static Upload OwnUpload(Ctx c, string uid)
        {
            var u = c.NeedUser();
            if (!Store.S.Uploads.TryGetValue(uid ?? "", out var up)) throw new ApiException(404, "not_found", "No such upload.");
            if (up.Owner != u.SteamId) throw new ApiException(403, "not_owner", "Not your upload.");
            if (up.State != "done" && Util.Now - up.CreatedAt > UploadTtlMs) throw new ApiException(410, "upload_expired", "Upload expired.");
            return up;
        }

        static Reply Put(Ctx c, string uid)
        {
            var up = OwnUpload(c, uid);
            if (up.State == "done" || up.State == "failed") throw new ApiException(409, "upload_state", "Upload is " + up.State + ".");
            if (c.BodySize != up.Size) throw new ApiException(422, "size_mismatch", $"{c.BodySize} bytes arrived, {up.Size} announced.");
            if (c.BodySha != up.Sha256) throw new ApiException(422, "hash_mismatch", "SHA-256 of the body differs from the announced one.");
            File.Move(c.BodyFile, Path.Combine(Store.UploadDir, up.Id + ".bin"), true);
            if (up.State == "created")
            {
                var u = Store.UserOf(up.Owner);
                RollDay(u);
                u.DailyBytes += up.Size;
            }
            up.State = "received";
            Store.Save();
            return Reply.Of(new JObject { ["uploadId"] = up.Id, ["state"] = up.State, ["sha256"] = up.Sha256, ["size"] = up.Size });
        }

        static Reply UploadState(Ctx c, string uid)
        {
            var up = OwnUpload(c, uid);
            return Reply.Of(new JObject { ["uploadId"] = up.Id, ["state"] = up.State, ["type"] = up.Type, ["size"] = up.Size });
        }

        static Reply Finalize(Ctx c, string uid)
        {
            var up = OwnUpload(c, uid);
            if (up.State == "done" && up.Result != null) return Reply.Of(up.Result.DeepClone());
            if (up.State != "received") throw new ApiException(409, "upload_state", "Upload is " + up.State + ", not received.");
            var zip = Path.Combine(Store.UploadDir, up.Id + ".bin");
            try
            {
                up.Result = Build(up, zip);
                up.State = "done";
            }
            catch (ApiException e) when (e.Status == 422 || e.Status == 409 && e.Code == "id_taken")
            {
                if (e.Status == 422) up.State = "failed";
                Store.Save();
                var extra = e.Extra ?? new JObject();
                extra["state"] = up.State;
                extra["errors"] = new JArray(new JObject { ["code"] = e.Code, ["detail"] = e.Message });
                throw new ApiException(e.Status, e.Code, e.Message, extra);
            }
            try { File.Delete(zip); } catch { }
            Store.Save();
            return Reply.Of(up.Result.DeepClone());
        }

        /// <summary>Unpacks the upload into the blob store, checks it and makes the new revision.</summary>
        static JObject Build(Upload up, string zip)
        {
            var warnings = new JArray();
            var type = up.Type;
            List<FileEntry> got;
            if (type == "expedition")
            {
                var bytes = File.ReadAllBytes(zip);
                try { if (!(JToken.Parse(System.Text.Encoding.UTF8.GetString(bytes)) is JObject)) throw new Exception("object expected"); }
                catch (Exception e) { throw new ApiException(422, "invalid_json", "expedition: " + e.Message); }
                using (var ms = new MemoryStream(bytes))
                {
                    var (sha, size) = Store.PutBlob(ms, MaxFile);
                    got = new List<FileEntry> { new FileEntry { Path = "expedition.json", Sha256 = sha, Size = size } };
                }
            }
            else got = Unzip(zip);

            List<FileEntry> files;
            if (up.Files != null)
            {
                var byPath = up.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
                foreach (var g in got)
                {
                    if (!byPath.TryGetValue(g.Path, out var want)) throw new ApiException(422, "unexpected_file", g.Path + " is not in the announced file list.");
                    if (want.Sha256 != g.Sha256 || want.Size != g.Size) throw new ApiException(422, "hash_mismatch", g.Path + " differs from the announced file list.");
                }
                foreach (var f in up.Files.Where(f => !got.Any(g => g.Path == f.Path)))
                    if (Store.BlobSize(f.Sha256) != f.Size) throw new ApiException(422, "unexpected_file", f.Path + " is neither in the package nor on the server.");
                files = up.Files.Select(f => new FileEntry { Path = f.Path, Sha256 = f.Sha256, Size = f.Size }).ToList();
            }
            else files = got;

            foreach (var f in files)
            {
                var ext = Path.GetExtension(f.Path);
                if (type == "expedition" ? !f.Path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) : !AllowedExt.Contains(ext))
                    throw new ApiException(422, "forbidden_type", "File type not allowed: " + f.Path);
                if (f.Size > MaxFile) throw new ApiException(422, "too_large", f.Path + " is larger than " + MaxFile + " bytes.");
            }
            long unpacked = files.Sum(f => f.Size);
            if (unpacked > MaxUnpacked) throw new ApiException(422, "zip_bomb", "Package unpacks to " + unpacked + " bytes.");

            bool mapLike = type == "map" || type == "biome";
            string entry = mapLike ? "map.json" : type == "expedition" ? "expedition.json" : "item.json";
            var mainFile = files.FirstOrDefault(f => f.Path == entry);
            if (mainFile == null) throw new ApiException(422, mapLike ? "missing_map_json" : "missing_item_json", entry + " is missing from the package.");
            JObject main;
            try { main = JToken.Parse(System.Text.Encoding.UTF8.GetString(Store.ReadBlob(mainFile.Sha256)).TrimStart('\uFEFF')) as JObject; }
            catch (Exception e) { throw new ApiException(422, "format_unsupported", entry + ": " + e.Message); }
            if (main == null) throw new ApiException(422, "format_unsupported", entry + " is not a JSON object.");
            if (type == "map" && main.Value<string>("kind") == "biome" && main["biome"] is JObject) type = "biome";

            var owner = Store.UserOf(up.Owner);
            var before = QuotaUsed(up.Owner);
            long added = files.Where(f => !Store.S.Contents.Values.Any(x => x.Owner == up.Owner && x.Status != "removed"
                                      && x.Revisions.Any(r => r.Files.Any(e => e.Sha256 == f.Sha256)))).GroupBy(f => f.Sha256).Sum(g => g.First().Size);
            if (before + added > QuotaBytes) throw new ApiException(422, "quota_exceeded", "Storage quota would be exceeded.");

            Content x;
            long now = Util.Now;
            if (up.ContentId.Length > 0)
            {
                x = Store.Find(up.ContentId);
                if (x == null || x.Status == "removed" || x.Owner != up.Owner) throw new ApiException(422, "not_found", "Content " + up.ContentId + " is gone.");
            }
            else
            {
                if (!IdFree(up.NewId, up.Owner))
                    throw new ApiException(409, "id_taken", "The id " + up.NewId + " is already taken.", new JObject { ["suggestion"] = FreeId(up.NewId) });
                x = Store.Find(up.NewId);
                if (x == null) Store.S.Contents[up.NewId] = x = new Content { Id = up.NewId, Owner = up.Owner, CreatedAt = now };
                x.Status = "active"; x.HiddenBy = "";
            }
            x.Type = type;
            var pkg = Util.ManifestSha(files);
            if (x.Latest != null && x.Latest.Pkg == pkg)
                warnings.Add("Same package as revision " + x.Latest.Rev + " – no new revision.");
            else
            {
                var r = new Revision
                {
                    Rev = (x.Latest?.Rev ?? 0) + 1, Pkg = pkg, Cid = mapLike ? Util.MapCid(files) : Util.ContentCid(files),
                    UploadSha = up.Sha256, Size = up.Size, UnpackedSize = unpacked, Files = files, CreatedAt = now,
                    Changelog = up.Meta.Value<string>("changelog") ?? "",
                    Thumb = files.Select(f => f.Path).FirstOrDefault(p => p.Equals("thumb.png", StringComparison.OrdinalIgnoreCase))
                            ?? files.Select(f => f.Path).FirstOrDefault(p => p.Equals("thumb.jpg", StringComparison.OrdinalIgnoreCase) || p.Equals("thumb.jpeg", StringComparison.OrdinalIgnoreCase)),
                };
                Describe(type, main, files, r);
                x.Revisions.Add(r);
                x.ModPrivate = null;
                x.Category = main.Value<string>("category") ?? "";
                x.Difficulty = main.Value<string>("difficulty") ?? "";
            }
            var title = up.Meta.Value<string>("title");
            if (!string.IsNullOrWhiteSpace(title)) x.Title = title.Trim();
            else if (string.IsNullOrEmpty(x.Title)) x.Title = main.Value<string>("title") ?? x.Id;
            if (up.Meta["description"] != null) x.Description = up.Meta.Value<string>("description") ?? "";
            if (up.Meta["tags"] is JArray tags) x.Tags = tags.Select(t => t.ToString().Trim()).Where(t => t.Length > 0).Distinct().Take(20).ToList();
            if (up.Meta["license"] != null) x.License = up.Meta.Value<string>("license") ?? "";
            x.LocalId = up.Meta.Value<string>("localId") ?? x.LocalId;
            var vis = up.Meta.Value<string>("visibility");
            if (vis == "public" || vis == "unlisted") x.Visibility = vis;
            else if (vis == "private") x.Visibility = "unlisted";
            x.UpdatedAt = now;
            return new JObject
            {
                ["state"] = "done", ["content"] = Brief(x, true), ["warnings"] = warnings, ["errors"] = new JArray(),
            };
        }

        static List<FileEntry> Unzip(string zip)
        {
            var list = new List<FileEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            try
            {
                using (var za = ZipFile.OpenRead(zip))
                    foreach (var e in za.Entries)
                    {
                        if (e.FullName.EndsWith("/", StringComparison.Ordinal) && e.Length == 0) continue;
                        CheckPath(e.FullName);
                        if (!seen.Add(e.FullName)) throw new ApiException(422, "path_invalid", "Duplicate path: " + e.FullName);
                        if (e.Length > MaxFile) throw new ApiException(422, "too_large", e.FullName + " is larger than " + MaxFile + " bytes.");
                        total += e.Length;
                        if (total > MaxUnpacked) throw new ApiException(422, "zip_bomb", "Package unpacks to more than " + MaxUnpacked + " bytes.");
                        using (var s = e.Open())
                        {
                            var (sha, size) = Store.PutBlob(s, MaxFile);
                            if (sha == null) throw new ApiException(422, "zip_bomb", e.FullName + " unpacks larger than announced.");
                            list.Add(new FileEntry { Path = e.FullName, Sha256 = sha, Size = size });
                        }
                    }
            }
            catch (InvalidDataException e) { throw new ApiException(422, "zip_invalid", e.Message); }
            return list;
        }

        /// <summary>Play facts, dependencies and credits from the package's main file.</summary>
        static void Describe(string type, JObject main, List<FileEntry> files, Revision r)
        {
            var play = new JObject();
            if (type == "map" || type == "biome")
            {
                var game = main["game"] as JObject;
                play["mode"] = game?.Value<string>("mode") ?? "";
                play["lineup"] = game?.Value<string>("lineup") ?? "";
                if (main["players"] is JObject pl)
                    play["players"] = new JObject
                    {
                        ["min"] = pl.Value<int?>("min") ?? 0, ["max"] = pl.Value<int?>("max") ?? 0,
                        ["recMin"] = pl.Value<int?>("recommendedMin") ?? 0, ["recMax"] = pl.Value<int?>("recommendedMax") ?? 0,
                    };
                if (main["biome"] is JObject b)
                {
                    float[] P(string k) => (b[k] as JObject)?["pos"] is JArray a && a.Count >= 3 ? a.Select(v => v.Value<float>()).ToArray() : null;
                    var s = P("start"); var e = P("end");
                    double length = s != null && e != null ? Math.Round(Math.Sqrt((e[0] - s[0]) * (e[0] - s[0]) + (e[2] - s[2]) * (e[2] - s[2])), 1) : 0;
                    double gain = s != null && e != null ? Math.Round(e[1] - s[1], 1) : 0;
                    play["biome"] = new JObject
                    {
                        ["size"] = b.Value<string>("size") ?? "M", ["character"] = b.Value<string>("character") ?? "",
                        ["length"] = length, ["gain"] = gain, ["luggage"] = 0, ["profile"] = new JArray(),
                        ["estMinutes"] = b.Value<int?>("estMinutes") ?? (int)Math.Max(1, Math.Round(length / 60 + Math.Max(0, gain) / 20)),
                    };
                }
                var models = files.Select(f => f.Path).Where(p => p.StartsWith("models/", StringComparison.OrdinalIgnoreCase) && p.IndexOf('/', 7) < 0
                                                               && ModelExt.Contains(Path.GetExtension(p).ToLowerInvariant()))
                                  .Select(p => Path.GetFileNameWithoutExtension(p)).Distinct().OrderBy(p => p, StringComparer.Ordinal);
                var items = files.Select(f => f.Path).Where(p => p.StartsWith("items/", StringComparison.OrdinalIgnoreCase) && p.IndexOf('/', 6) > 6)
                                 .Select(p => p.Substring(6, p.IndexOf('/', 6) - 6)).Distinct().OrderBy(p => p, StringComparer.Ordinal);
                r.Deps = new JObject { ["models"] = new JArray(models.ToArray()), ["items"] = new JArray(items.ToArray()) };
                r.Credits = new JArray();
                var cf = files.FirstOrDefault(f => f.Path == "credits.json");
                if (cf != null)
                {
                    try
                    {
                        var doc = JObject.Parse(System.Text.Encoding.UTF8.GetString(Store.ReadBlob(cf.Sha256)).TrimStart('\uFEFF'));
                        foreach (var en in (doc["entries"] as JArray ?? new JArray()).OfType<JObject>())
                            r.Credits.Add(Credit(en["origin"] as JObject, en.Value<string>("title"), en.Value<string>("type"), en.Value<string>("id")));
                    }
                    catch { /* credits stay empty */ }
                }
            }
            else
            {
                r.Deps = new JObject { ["models"] = new JArray(), ["items"] = new JArray() };
                r.Credits = new JArray();
                if (main["origin"] is JObject origin)
                    r.Credits.Add(Credit(origin, main.Value<string>("title"), type, main.Value<string>("id")));
                if (type == "expedition" && main["stages"] is JArray st) play["stages"] = st.Count;
            }
            r.Play = play;
        }

        static JObject Credit(JObject o, string title, string type, string id) => new JObject
        {
            ["kind"] = o?.Value<string>("kind") ?? "", ["creator"] = o?.Value<string>("creator") ?? "", ["tool"] = o?.Value<string>("tool") ?? "",
            ["source"] = o?.Value<string>("source") ?? "", ["license"] = o?.Value<string>("license") ?? "", ["credit"] = o?.Value<string>("credit") ?? "",
            ["title"] = title ?? id ?? "", ["type"] = type ?? "", ["id"] = id ?? "",
        };
    }
}
