// Stands in for the online catalogue's server: the lobby registry with map grants, the hosts'
// placement recordings (scatter share) and expeditions (roll, codes, start counter).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace OnlineServer
{
    static class Lobbies
    {
        internal const long MaxScatter = 32L * 1024 * 1024;
        const int TtlSec = 90;

        // ------------------------------------------------------------------ grants

        static string Sig(string key)
        {
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(Store.S.Secret)))
                return Util.Hex(h.ComputeHash(Encoding.UTF8.GetBytes(key))).Substring(0, 32);
        }

        /// <summary>A grant "&lt;id&gt;#&lt;rev&gt;.&lt;sig&gt;" opens content id for whoever carries it.</summary>
        internal static string MakeGrant(string id, int rev)
        {
            var key = id + "#" + rev;
            return key + "." + Sig(key);
        }

        static bool GrantFor(string g, string id)
        {
            int dot = g.LastIndexOf('.');
            if (dot <= 0) return false;
            var key = g.Substring(0, dot);
            int hash = key.LastIndexOf('#');
            return hash > 0 && string.Equals(key.Substring(0, hash), id, StringComparison.OrdinalIgnoreCase)
                   && Program.FixedEquals(g.Substring(dot + 1), Sig(key));
        }

        internal static bool HasGrant(Ctx c, string id) => !string.IsNullOrEmpty(id) && c.Grants.Any(g => GrantFor(g, id));

        /// <summary>Content a host may hand out to its lobby: active, not made private by moderation
        /// (unless it is the host's own).</summary>
        static Content Grantable(string id, string host)
        {
            var x = Store.Find(id);
            return x != null && x.Latest != null && x.Status == "active" && (x.ModPrivate == null || x.Owner == host) ? x : null;
        }

        // ------------------------------------------------------------------ registry

        static bool IsLive(Lobby l) => Util.Now - l.UpdatedAt <= TtlSec * 1000L;

        internal static IEnumerable<Lobby> Live()
        {
            foreach (var id in Store.S.Lobbies.Values.Where(l => !IsLive(l)).Select(l => l.Id).ToList()) Store.S.Lobbies.Remove(id);
            return Store.S.Lobbies.Values.OrderByDescending(l => l.UpdatedAt).ToList();
        }

        static Lobby LiveLobby(string lid)
        {
            Live();
            if (!Store.S.Lobbies.TryGetValue(lid ?? "", out var l)) throw new ApiException(404, "lobby_expired", "This lobby no longer exists.");
            return l;
        }

        static Lobby HostLobby(Ctx c, string lid)
        {
            var u = c.NeedUser();
            var l = LiveLobby(lid);
            if (l.Host != u.SteamId) throw new ApiException(403, "not_owner", "Not your lobby.");
            return l;
        }

        internal static string NormCode(string code) => (code ?? "").Trim().Replace("-", "").Replace(" ", "").ToUpperInvariant();

        internal static Reply Route(Ctx c)
        {
            var s = c.Seg;
            string m = c.Method;
            if (s.Length == 1 && m == "GET") return List(c);
            if (s.Length == 1 && m == "POST") return Register(c, null);
            if (s.Length == 3 && s[1] == "code" && m == "GET")
            {
                var code = NormCode(s[2]);
                var l = Live().FirstOrDefault(x => x.GoneAt == 0 && code.Length > 0 && NormCode(x.Code) == code);
                if (l == null) throw new ApiException(404, "not_found", "No lobby with this code.");
                return Reply.Of(Json(c, l));
            }
            if (s.Length == 2 && m == "PUT") return Register(c, HostLobby(c, s[1]));
            if (s.Length == 2 && m == "GET") return Reply.Of(Json(c, LiveLobby(s[1])));
            if (s.Length == 2 && m == "DELETE")
            {
                var l = HostLobby(c, s[1]);
                Store.S.Lobbies.Remove(l.Id);
                Store.Save();
                return Reply.Of(new JObject { ["ok"] = true });
            }
            if (s.Length == 3 && s[2] == "join" && m == "POST") return Join(c, s[1]);
            if (s.Length == 3 && s[2] == "gone" && m == "POST")
            {
                Live();
                if (Store.S.Lobbies.TryGetValue(s[1], out var l))
                {
                    if (c.User != null && c.User.SteamId == l.Host) Store.S.Lobbies.Remove(l.Id);
                    else l.GoneAt = Util.Now;
                    Store.Save();
                }
                return Reply.Of(new JObject { ["ok"] = true });
            }
            if (s.Length == 3 && s[2] == "scatter" && m == "PUT") return PutScatter(c, s[1]);
            if (s.Length == 3 && s[2] == "scatter" && m == "GET") return Reply.Of(ScatterMeta(c, s[1]).DeepClone());
            if (s.Length == 4 && s[2] == "scatter" && m == "GET")
            {
                var meta = ScatterMeta(c, s[1]);
                var sha = s[3].ToLowerInvariant();
                if (meta.Value<string>("sha256") != sha || !Store.HasBlob(sha)) throw new ApiException(404, "not_found", "No such recording.");
                return Reply.File(Store.BlobPath(sha));
            }
            throw new ApiException(404, "not_found", "No such path.");
        }

        static Reply Register(Ctx c, Lobby l)
        {
            var u = c.NeedUser();
            var b = c.Json;
            long now = Util.Now;
            if (l == null)
            {
                var lid = b.Value<string>("lobbyId");
                Live();
                if (!string.IsNullOrEmpty(lid) && Store.S.Lobbies.TryGetValue(lid, out var old) && old.Host == u.SteamId) l = old;
                else
                {
                    if (string.IsNullOrWhiteSpace(b.Value<string>("room"))) throw new ApiException(400, "invalid_request", "room is required.");
                    l = new Lobby { Id = Util.RandomHex(8), Host = u.SteamId, CreatedAt = now };
                }
            }
            string Str(string k, int max, string cur)
            {
                if (b[k] == null) return cur;
                var v = (b.Value<string>(k) ?? "").Trim();
                return v.Length > max ? v.Substring(0, max) : v;
            }
            int Int(string k, int cur) => b[k] != null && b[k].Type == JTokenType.Integer ? Math.Max(0, (int)b[k]) : cur;
            bool Bool(string k, bool cur) => b.Value<bool?>(k) ?? cur;
            l.HostName = u.Name;
            l.Room = Str("room", 100, l.Room);
            l.Code = Str("code", 32, l.Code);
            if (l.Code.Length == 0) l.Code = l.Room;
            l.Name = Str("name", 80, l.Name);
            l.Region = Str("region", 16, l.Region);
            var vis = Str("visibility", 16, l.Visibility);
            l.Visibility = vis == "private" ? "private" : "public";
            l.State = Str("state", 32, l.State);
            l.Players = Int("players", l.Players);
            l.MaxPlayers = Int("maxPlayers", l.MaxPlayers);
            l.HostPingMs = Int("hostPingMs", l.HostPingMs);
            l.FriendlyFire = Bool("friendlyFire", l.FriendlyFire);
            l.LateJoin = Bool("lateJoin", l.LateJoin);
            l.TeamMode = Str("teamMode", 16, l.TeamMode);
            l.ForgeVersion = Str("forgeVersion", 32, l.ForgeVersion);
            l.GameVersion = Str("gameVersion", 32, l.GameVersion);
            if (b["playerNames"] is JArray pn) l.PlayerNames = pn.Select(t => t.ToString()).Take(64).ToList();
            if (b["bans"] is JArray bans)
                l.Bans = bans.OfType<JObject>().Select(o => new Ban { SteamId = o.Value<string>("steamId") ?? "", Until = o.Value<long?>("until") ?? 0, Reason = o.Value<string>("reason") ?? "" })
                             .Where(x => x.SteamId.Length > 0).ToList();
            bool grants = l.UpdatedAt == 0;
            if (b["map"] != null) { l.Map = b["map"] as JObject; grants = true; }
            if (b["biomes"] is JArray bl) { l.Biomes = bl.OfType<JObject>().Take(64).ToList(); grants = true; }
            if (grants)
            {
                var list = new List<string>();
                l.Refused = new List<string>();
                var mapId = l.Map?.Value<string>("id");
                if (!string.IsNullOrEmpty(mapId) && Grantable(mapId, u.SteamId) is Content mx)
                    list.Add(MakeGrant(mx.Id, l.Map.Value<int?>("rev") is int mr && mr > 0 ? mr : mx.Latest.Rev));
                foreach (var bo in l.Biomes)
                {
                    var id = bo.Value<string>("id") ?? "";
                    var x = Grantable(id, u.SteamId);
                    if (x == null || !x.MapLike) { if (id.Length > 0) l.Refused.Add(id); continue; }
                    var g = MakeGrant(x.Id, bo.Value<int?>("rev") is int br && br > 0 ? br : x.Latest.Rev);
                    if (!list.Contains(g)) list.Add(g);
                }
                l.Grant = string.Join(" ", list);
            }
            l.UpdatedAt = now;
            l.GoneAt = 0;
            Store.S.Lobbies[l.Id] = l;
            Store.Save();
            return Reply.Of(new JObject
            {
                ["lobbyId"] = l.Id, ["joinCode"] = l.Code, ["ttlSec"] = TtlSec, ["grant"] = l.Grant,
                ["refused"] = new JArray(l.Refused.ToArray()),
            });
        }

        static JObject MapJson(Lobby l)
        {
            if (l.Map == null) return null;
            var m = l.Map;
            var x = Store.Find(m.Value<string>("id"));
            return new JObject
            {
                ["type"] = m.Value<string>("type") ?? "map", ["id"] = m.Value<string>("id") ?? "", ["rev"] = m.Value<int?>("rev") ?? 0,
                ["cid"] = m.Value<string>("cid") ?? "", ["pkg"] = m.Value<string>("pkg") ?? "", ["title"] = m.Value<string>("title") ?? "",
                ["size"] = m.Value<long?>("size") ?? 0, ["stages"] = m.Value<int?>("stages") ?? 0,
                ["visibility"] = x == null ? "local" : x.Visibility,
            };
        }

        static JObject Json(Ctx c, Lobby l)
        {
            string fv = c.Q["forgeVersion"], gv = c.Q["gameVersion"];
            bool compatible = (string.IsNullOrEmpty(fv) || l.ForgeVersion.Length == 0 || fv == l.ForgeVersion)
                              && (string.IsNullOrEmpty(gv) || l.GameVersion.Length == 0 || gv == l.GameVersion);
            var mapId = l.Map?.Value<string>("id");
            return new JObject
            {
                ["lobbyId"] = l.Id, ["name"] = l.Name, ["room"] = l.Room, ["hostName"] = l.HostName,
                ["host"] = new JObject { ["steamId"] = l.Host, ["name"] = l.HostName },
                ["players"] = l.Players, ["maxPlayers"] = l.MaxPlayers, ["playerNames"] = new JArray(l.PlayerNames.ToArray()),
                ["region"] = l.Region, ["hostPingMs"] = l.HostPingMs, ["friendlyFire"] = l.FriendlyFire, ["lateJoin"] = l.LateJoin,
                ["state"] = l.State, ["teamMode"] = l.TeamMode, ["visibility"] = l.Visibility, ["hasCode"] = l.Visibility == "private",
                ["compatible"] = compatible,
                ["downloadable"] = !string.IsNullOrEmpty(mapId) && Grantable(mapId, l.Host) != null,
                ["forgeVersion"] = l.ForgeVersion, ["gameVersion"] = l.GameVersion,
                ["map"] = MapJson(l), ["updatedAt"] = l.UpdatedAt, ["ageSec"] = (Util.Now - l.CreatedAt) / 1000,
            };
        }

        internal static JObject StatsJson(Lobby l)
        {
            var x = l.Map == null ? null : Store.Find(l.Map.Value<string>("id"));
            return new JObject
            {
                ["lobbyId"] = l.Id, ["name"] = l.Name, ["visibility"] = l.Visibility, ["state"] = l.State,
                ["host"] = new JObject { ["steamId"] = l.Host, ["name"] = l.HostName }, ["region"] = l.Region,
                ["forgeVersion"] = l.ForgeVersion, ["gameVersion"] = l.GameVersion, ["players"] = l.Players, ["maxPlayers"] = l.MaxPlayers,
                ["ageSec"] = (Util.Now - l.CreatedAt) / 1000, ["playerNames"] = new JArray(l.PlayerNames.ToArray()),
                ["map"] = l.Map == null ? null : new JObject
                {
                    ["id"] = l.Map.Value<string>("id") ?? "", ["title"] = l.Map.Value<string>("title") ?? "", ["rev"] = l.Map.Value<int?>("rev") ?? 0,
                    ["size"] = l.Map.Value<long?>("size") ?? 0, ["private"] = x != null && x.Visibility != "public",
                },
            };
        }

        static Reply List(Ctx c)
        {
            var list = Live().Where(l => l.Visibility == "public" && l.GoneAt == 0).Select(l => (object)Json(c, l)).ToArray();
            return Reply.Of(new JObject { ["lobbies"] = new JArray(list), ["ttlSec"] = TtlSec });
        }

        static Reply Join(Ctx c, string lid)
        {
            var u = c.NeedUser();
            var l = LiveLobby(lid);
            long now = Util.Now;
            var ban = l.Bans.FirstOrDefault(b => b.SteamId == u.SteamId && (b.Until <= 0 || b.Until > now));
            if (ban != null && u.SteamId != l.Host)
                throw new ApiException(403, "lobby_banned", "The host banned you from this lobby.", new JObject { ["until"] = ban.Until, ["reason"] = ban.Reason });
            if (l.Visibility == "private" && u.SteamId != l.Host && NormCode(c.Str("code")) != NormCode(l.Code))
                throw new ApiException(403, "code_invalid", "Wrong join code.");
            if (l.MaxPlayers > 0 && l.Players >= l.MaxPlayers && u.SteamId != l.Host)
                throw new ApiException(409, "lobby_full", "The lobby is full.");
            var map = MapJson(l);
            if (map != null) map["grant"] = l.Grant;
            return Reply.Of(new JObject
            {
                ["lobbyId"] = l.Id, ["room"] = l.Room, ["region"] = l.Region, ["code"] = l.Code, ["map"] = map, ["grant"] = l.Grant,
            });
        }

        // ------------------------------------------------------------------ placement recordings

        static Reply PutScatter(Ctx c, string lid)
        {
            var l = HostLobby(c, lid);
            if (c.BodySize < 8) throw new ApiException(400, "invalid_request", "No placement recording.");
            var head = new byte[4];
            using (var fs = File.OpenRead(c.BodyFile)) fs.ReadExactly(head, 0, 4);
            if (Encoding.ASCII.GetString(head) != "PMFC") throw new ApiException(400, "invalid_request", "Not a placement recording (PMFC).");
            Store.AdoptBlob(c.BodyFile, c.BodySha);
            int? seed = int.TryParse(c.Q["seed"], out int sd) ? sd : (int?)null;
            l.Scatter = new JObject
            {
                ["sha256"] = c.BodySha, ["size"] = c.BodySize, ["cid"] = c.Q["cid"] ?? "", ["ks"] = c.Q["ks"] ?? "",
                ["e"] = c.Q["e"] ?? "", ["rn"] = c.Q["rn"] ?? "", ["seed"] = seed, ["at"] = Util.Now,
            };
            Store.Save();
            return Reply.Of(l.Scatter.DeepClone());
        }

        static JObject ScatterMeta(Ctx c, string lid)
        {
            var l = LiveLobby(lid);
            if (c.User == null && !HasGrant(c, l.Map?.Value<string>("id")))
                throw c.TokenBad ? new ApiException(401, "session_expired", "Session expired.") : new ApiException(401, "session_required", "Sign in or bring the lobby grant.");
            if (l.Scatter == null) throw new ApiException(404, "not_found", "The host has not shared a recording yet.");
            return l.Scatter;
        }
    }

    static class Expeditions
    {
        const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        static JObject Stage(Content x, Revision r)
        {
            var b = r.Play?["biome"] as JObject;
            return new JObject
            {
                ["kind"] = "workshop", ["id"] = x.Id, ["rev"] = r.Rev, ["title"] = x.Title, ["pkg"] = r.Pkg,
                ["size"] = b?.Value<string>("size") ?? "M", ["length"] = b?.Value<float?>("length") ?? 0, ["gain"] = b?.Value<float?>("gain") ?? 0,
                ["estMinutes"] = b?.Value<float?>("estMinutes") ?? 0, ["character"] = b?.Value<string>("character") ?? "", ["status"] = "available",
            };
        }

        internal static Reply Roll(Ctx c)
        {
            var b = c.Json;
            int seed = b.Value<int?>("seed") ?? 0;
            int count = Math.Max(1, Math.Min(32, b.Value<int?>("count") ?? 5));
            var sizes = ((b["filter"] as JObject)?["size"] as JArray)?.Select(t => t.ToString()).Where(t => t.Length > 0).ToList() ?? new List<string>();
            var vanilla = new Dictionary<int, JObject>();
            foreach (var v in (b["vanilla"] as JArray ?? new JArray()).OfType<JObject>())
                if (v.Value<int?>("index") is int i && i >= 0 && i < count && !string.IsNullOrEmpty(v.Value<string>("piece"))) vanilla[i] = v;
            string me = c.User?.SteamId;
            var pool = Store.S.Contents.Values
                .Where(x => x.Type == "biome" && x.Latest != null && x.Status == "active" && (x.Visibility == "public" || x.Owner == me))
                .Where(x => sizes.Count == 0 || sizes.Contains(x.Latest.Play?["biome"]?.Value<string>("size") ?? "M", StringComparer.OrdinalIgnoreCase))
                .OrderBy(x => x.Id, StringComparer.Ordinal).ToList();
            if (pool.Count == 0 && vanilla.Count < count)
                throw new ApiException(422, "no_biomes", "No matching biomes in the workshop.");
            var rng = new Random(seed);
            var deck = new List<Content>();
            var stages = new JArray();
            for (int i = 0; i < count; i++)
            {
                if (vanilla.TryGetValue(i, out var v))
                {
                    stages.Add(new JObject
                    {
                        ["kind"] = "vanilla", ["piece"] = v.Value<string>("piece"), ["variant"] = v.Value<string>("variant"),
                        ["size"] = "L", ["title"] = v.Value<string>("piece"), ["status"] = "available",
                    });
                    continue;
                }
                if (deck.Count == 0)
                {
                    deck.AddRange(pool);
                    for (int k = deck.Count - 1; k > 0; k--) { int j = rng.Next(k + 1); (deck[k], deck[j]) = (deck[j], deck[k]); }
                    // A fresh round does not start with the biome the last round ended on.
                    if (deck.Count > 1 && stages.LastOrDefault(t => t.Value<string>("kind") == "workshop")?.Value<string>("id") == deck[deck.Count - 1].Id)
                        (deck[0], deck[deck.Count - 1]) = (deck[deck.Count - 1], deck[0]);
                }
                var x = deck[deck.Count - 1];
                deck.RemoveAt(deck.Count - 1);
                stages.Add(Stage(x, x.Latest));
            }
            var digest = SHA256.HashData(Encoding.UTF8.GetBytes(seed + "|" + stages.ToString(Newtonsoft.Json.Formatting.None)));
            var sb = new StringBuilder();
            for (int i = 0; i < 8; i++) sb.Append(Alphabet[digest[i] % Alphabet.Length]);
            var code = sb.ToString();
            if (!Store.S.Codes.ContainsKey(code))
            {
                Store.S.Codes[code] = new ExpCode { Code = code, Seed = seed, Stages = stages, CreatedAt = Util.Now, By = me ?? "" };
                Store.Save();
            }
            return Reply.Of(Rolled(code, seed, pool.Count, stages));
        }

        static JObject Rolled(string code, int seed, int available, JArray stages) => new JObject
        {
            ["seed"] = seed, ["available"] = available, ["code"] = code, ["display"] = code.Substring(0, 4) + "-" + code.Substring(4),
            ["stages"] = stages,
        };

        internal static Reply ByCode(Ctx c, string raw)
        {
            var code = Lobbies.NormCode(raw);
            if (!Store.S.Codes.TryGetValue(code, out var e)) throw new ApiException(404, "not_found", "No expedition with this code.");
            e.Uses++;
            Store.Save();
            var stages = (JArray)e.Stages.DeepClone();
            int available = 0;
            foreach (var s in stages.OfType<JObject>())
            {
                if (s.Value<string>("kind") != "workshop") { available++; continue; }
                var x = Store.Find(s.Value<string>("id"));
                bool ok = x != null && x.Status == "active" && x.Revisions.Any(r => r.Rev == s.Value<int>("rev"))
                          && (x.Visibility == "public" || c.User != null && x.Owner == c.User.SteamId || Lobbies.HasGrant(c, x.Id));
                s["status"] = ok ? "available" : "unavailable";
                if (ok) available++;
            }
            return Reply.Of(Rolled(e.Code, e.Seed, available, stages));
        }

        internal static Reply Started(Ctx c)
        {
            var b = c.Json;
            var stages = (b["stages"] as JArray ?? new JArray());
            if (stages.Count > 32) stages = new JArray(stages.Take(32));
            var ev = new ExpStart
            {
                At = Util.Now, User = c.User?.SteamId ?? "", Mode = b.Value<string>("mode") == "lobby" ? "lobby" : "solo",
                Players = Math.Max(1, Math.Min(64, b.Value<int?>("players") ?? 1)), StartStage = Math.Max(0, b.Value<int?>("startStage") ?? 0),
                ModTest = c.ModUnlocked, Stages = stages,
            };
            var key = stages.ToString(Newtonsoft.Json.Formatting.None);
            bool dup = Store.S.ExpStarts.Any(x => x.User == ev.User && ev.User.Length > 0 && ev.At - x.At < 5 * 60 * 1000L
                                                  && x.Stages.ToString(Newtonsoft.Json.Formatting.None) == key);
            bool counted = !ev.ModTest && !dup;
            if (counted || ev.ModTest)
            {
                Store.S.ExpStarts.Add(ev);
                if (Store.S.ExpStarts.Count > 50000) Store.S.ExpStarts.RemoveAt(0);
                Store.Save();
            }
            return Reply.Of(new JObject { ["counted"] = counted, ["modTest"] = ev.ModTest });
        }
    }
}
