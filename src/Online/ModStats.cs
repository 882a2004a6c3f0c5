/*
 * Fetches the moderation statistics from the server with an admin-gated GET and copies the JSON
 * answer into static fields, dictionaries and lists that other code reads directly. Refresh starts
 * the Run coroutine on OnlineRunner and uses Busy so only one runs at a time. Touch limits reloads
 * to one per RefreshSec of real time. Run clears Busy and stamps LoadedAt whether the request
 * succeeds or fails, so a failing server is also retried only every RefreshSec. Read rebuilds
 * every section, and Version goes up after each successful read, so readers can spot new data by
 * comparing Version. Errors are kept as German and English text pairs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LorviNex.Online
{
    /// <summary>Moderation statistics: counts of content, users, plays, downloads, storage,
    /// lobbies and expeditions, all computed by the server (GET /mod/stats).
    /// Loaded on request (Refresh) and, via Touch, reloaded at most every RefreshSec seconds.</summary>
    internal static class ModStats
    {
        /// <summary>Touch reloads at most this often.</summary>
        internal const float RefreshSec = 15f;

        /// <summary>
        /// Each listed kind always gets a Contents entry, with all counts zero if the server omits
        /// it. Latest only gets entries for listed kinds that are present, and kinds outside this
        /// list are ignored in both places.
        /// </summary>
        internal static readonly string[] Kinds = { "map", "biome", "expedition", "asset", "item", "npc" };

        internal sealed class Kind
        {
            internal int Public, Private, ModPrivate, Hidden, Removed, Pending;
            /// <summary>
            /// Counts public plus private only; moderator-private, hidden, removed and pending
            /// items are left out. Example: Public 5, Private 2, Hidden 3 gives Active 7.
            /// </summary>
            internal int Active => Public + Private;
        }
        internal sealed class Top
        {
            internal string Id = "", Title = "", Owner = "";
            internal int Plays, Downloads;
            internal bool Private;
        }
        internal sealed class Lobby
        {
            internal string Id = "", Name = "", Visibility = "", State = "", Host = "";
            internal string MapId = "", MapTitle = "", Region = "", Forge = "", Game = "";
            internal int Players, MaxPlayers, MapRev;
            internal long AgeSec, MapSize;
            internal bool MapPrivate;
            internal List<string> Names = new List<string>();
            /// <summary>
            /// The comparison ignores case, so "Private" also counts. Any other visibility,
            /// including an empty one, is tallied as public at the end of Read.
            /// </summary>
            internal bool Private => string.Equals(Visibility, "private", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool Loaded { get; private set; }
        internal static bool Busy { get; private set; }
        internal static int Version { get; private set; }
        /// <summary>
        /// The very low start value makes the first Touch see an age far above RefreshSec, so it
        /// always loads.
        /// </summary>
        internal static float LoadedAt { get; private set; } = -1e9f;
        internal static string ErrorDe = "", ErrorEn = "";

        // -- Inhalt --

        internal static readonly Dictionary<string, Kind> Contents =
            new Dictionary<string, Kind>(StringComparer.OrdinalIgnoreCase);

        // -- Nutzer & Plays --

        internal static int Users, UsersTicket, UsersBanned;
        internal static int Active24h, Active7d, New7d, Creators;
        internal static int Plays, PlaysSolo, PlaysLobby;
        internal static int Players, Players24h, Starts24h;
        internal static int Downloads;

        // -- Speicher --

        internal static long LatestBytes, LatestUnpackedBytes;
        internal static long RevisionBytes, FileBytes, StoredBytes;
        internal static int Revisions, Files, Orphans;
        internal static readonly Dictionary<string, (int Count, long Bytes, long Unpacked)> Latest =
            new Dictionary<string, (int, long, long)>(StringComparer.OrdinalIgnoreCase);

        // -- Plays --

        internal static readonly List<Top> TopPlayed = new List<Top>();

        // -- Lobbys --

        internal static int LobbiesPublic, LobbiesPrivate, LobbyPlayers;
        internal static readonly List<Lobby> Lobbies = new List<Lobby>();

        // -- Expeditionen --

        internal static bool HasExpeditions;
        internal static readonly Expeditions Exp = new Expeditions();

        internal sealed class Expeditions
        {
            internal int Runs, Runs24h, Runs7d, Solo, Lobby, Resumed;
            internal int Players, MaxPlayers, Hosts;
            internal int Stages, MaxStages, ModTests;
            internal int Codes, CodeUses;
            internal float AvgPlayers, AvgStages;
            internal int Workshop, Vanilla, Local;
            internal long LastAt;
            // (id,title,owner,stages,runs) - (piece,stages)
            internal readonly List<(string Id, string Title, string Owner, int Stages, int Runs)> TopBiomes
                = new List<(string, string, string, int, int)>();
            internal readonly List<(string Piece, int Stages)> TopVanilla = new List<(string, int)>();
        }

        /// <summary>Admin clicked refresh. Nothing happens without an unlock - the endpoint is
        /// admin-gated.</summary>
        internal static void Refresh()
        {
            // Without an unlock this returns silently and Busy stays false, so every later Touch
            // lands here again.
            if (Busy || !Moderation.Unlocked) return;
            Busy = true;
            // Busy is set before the coroutine starts, so a second call in the same frame returns
            // early. Run clears it once the response arrives.
            OnlineRunner.Run(Run());
        }

        /// <summary>Reloads when the last load is older than RefreshSec and none is running.</summary>
        internal static void Touch()
        {
            // Example: LoadedAt 100 and now 114.9 gives an age of 14.9, which is at most 15, so
            // nothing happens. At 115.1 it reloads. An age of exactly 15 does not reload.
            if (Busy || (Time.realtimeSinceStartup - LoadedAt) <= RefreshSec)
                return;
            Refresh();
        }

        private static IEnumerator Run()
        {
            JObject? res = null;
            ApiError? err = null;
            // The request carries the moderation token headers; Refresh has already checked the
            // unlock.
            yield return PmfApi.Send<JObject>("GET", "/mod/stats", null,
                v => res = v, e => err = e, true,
                Moderation.TokenHeaders());
            // Busy is reset before the result is checked, so a failed request does not block later
            // refreshes. LoadedAt is also stamped on failure, so Touch waits a full RefreshSec
            // before retrying.
            Busy = false;
            LoadedAt = Time.realtimeSinceStartup;
            if (err != null || res == null)
            {
                if (err != null)
                {
                    // The return value of TokenRejected is ignored here. Describe fills both error
                    // texts straight into the static fields.
                    Moderation.TokenRejected(err);
                    Moderation.Describe(err, out ErrorDe, out ErrorEn);
                }
                else { ErrorDe = "Leere Antwort vom Server."; ErrorEn = "Empty answer from the server."; }
                Plugin.Log.LogWarning($"[Forge/Stats] GET /mod/stats abgelehnt: {err}");
                yield break;
            }
            try
            {
                // Loaded and Version only change when Read finishes without throwing. A malformed
                // value that makes a helper or cast throw ends up in the catch below.
                Read(res);
                ErrorDe = ErrorEn = "";
                Loaded = true;
                Version++;
            }
            catch (Exception e)
            {
                // unreadable answer: keep the previous values
                ErrorDe = "Antwort nicht lesbar: " + e.Message;
                ErrorEn = "Could not read the answer: " + e.Message;
                Plugin.Log.LogWarning("[Forge/Stats] " + e);
            }
        }

        /// <summary>
        /// Each helper returns 0, 0L or "" when the token is null, the key is missing or the value
        /// is null. That way missing sections read as zeros instead of failing.
        /// </summary>
        private static int I(JToken? o, string k) => o?.Value<int?>(k) ?? 0;
        private static long L(JToken? o, string k) => o?.Value<long?>(k) ?? 0L;
        private static string S(JToken? o, string k) => o?.Value<string?>(k) ?? "";

        private static void Read(JObject r)
        {
            // -- Inhalt --
            Contents.Clear();
            // If "contents" is missing or not an object, this is null and every kind is stored
            // with all counts zero.
            var contents = r["contents"] as JObject;
            foreach (var k in Kinds)
            {
                var o = contents?[k];
                Contents[k] = new Kind
                {
                    Public = I(o, "public"),
                    Private = I(o, "private"),
                    ModPrivate = I(o, "modPrivate"),
                    Hidden = I(o, "hidden"),
                    Removed = I(o, "removed"),
                    Pending = I(o, "pending"),
                };
            }

            // -- Konten & Plays --
            var u = r["users"];
            Users = I(u, "total"); UsersTicket = I(u, "ticket"); UsersBanned = I(u, "banned");
            Active24h = I(u, "active24h"); Active7d = I(u, "active7d");
            New7d = I(u, "new7d"); Creators = I(u, "creators");
            var p = r["plays"];
            Plays = I(p, "total"); PlaysSolo = I(p, "solo"); PlaysLobby = I(p, "lobby");
            Players = I(p, "players"); Players24h = I(p, "players24h");
            Starts24h = I(p, "starts24h");
            Downloads = I(r["downloads"], "total");

            // -- Speicher --

            var st = r["storage"];
            LatestBytes = L(st, "latestBytes");
            LatestUnpackedBytes = L(st, "latestUnpackedBytes");
            Revisions = I(st, "revisions");
            RevisionBytes = L(st, "revisionBytes");
            Files = I(st, "files");
            FileBytes = L(st, "fileBytes");
            StoredBytes = L(st, "storedBytes");
            Orphans = I(st, "orphans");
            Latest.Clear();
            // Latest was cleared above, so a response without "latest" leaves it empty rather than
            // stale.
            if (st?["latest"] is JObject latest)
                foreach (var k in Kinds)
                    if (latest[k] is JObject o)
                        Latest[k] = (I(o, "count"), L(o, "bytes"), L(o, "unpackedBytes"));

            // -- Plays --

            TopPlayed.Clear();
            // Entries keep the server's order. Private is true only for a JSON true; a missing
            // value or null counts as public.
            if (r["topPlayed"] is JArray tp)
                foreach (var t in tp)
                    TopPlayed.Add(new Top
                    {
                        Id = S(t, "id"),
                        Title = S(t, "title"),
                        Owner = S(t, "owner"),
                        Plays = I(t, "plays"),
                        Downloads = I(t, "downloads"),
                        Private = t.Value<bool?>("private") == true,
                    });

            // -- Lobbys --

            Lobbies.Clear();
            if (r["lobbies"]?["list"] is JArray ls)
                foreach (var l in ls)
                {
                    // The host name comes from the nested "host" object; a missing host gives an
                    // empty name.
                    var lb = new Lobby
                    {
                        Id = S(l, "lobbyId"),
                        Name = S(l, "name"),
                        Visibility = S(l, "visibility"),
                        State = S(l, "state"),
                        Host = S(l["host"], "name"),
                        Region = S(l, "region"),
                        Forge = S(l, "forgeVersion"),
                        Game = S(l, "gameVersion"),
                        Players = I(l, "players"),
                        MaxPlayers = I(l, "maxPlayers"),
                        AgeSec = L(l, "ageSec"),
                    };
                    // Map details are optional. Without them MapId and MapTitle stay empty, MapRev
                    // and MapSize stay 0, and MapPrivate stays false.
                    if (l["map"] is JObject lm)
                    {
                        lb.MapId = S(lm, "id");
                        lb.MapTitle = S(lm, "title");
                        lb.MapRev = I(lm, "rev");
                        lb.MapSize = L(lm, "size");
                        lb.MapPrivate = lm.Value<bool?>("private") == true;
                    }
                    // Null entries in playerNames are stored as empty strings, so Names.Count
                    // matches the array length.
                    if (l["playerNames"] is JArray pn)
                        foreach (var n in pn) lb.Names.Add(n?.ToString() ?? "");
                    Lobbies.Add(lb);
                }

            // -- Expeditionen (fehlt das Feld, bleibt HasExpeditions false) --
            var x = r["expeditions"];
            // HasExpeditions is false when the field is missing. Without the field x is null, so
            // every Exp counter below is reset to zero instead of keeping the old values.
            HasExpeditions = x is JObject;
            Exp.Runs = I(x, "runs");
            Exp.Runs24h = I(x, "runs24h"); Exp.Runs7d = I(x, "runs7d");
            Exp.Solo = I(x, "solo"); Exp.Lobby = I(x, "lobby"); Exp.Resumed = I(x, "resumed");
            Exp.Players = I(x, "players"); Exp.MaxPlayers = I(x, "maxPlayers"); Exp.Hosts = I(x, "hosts");
            Exp.Stages = I(x, "stages"); Exp.MaxStages = I(x, "maxStages"); Exp.ModTests = I(x, "modTests");
            // The averages are read directly because the helpers only cover int, long and string;
            // a missing value gives 0.
            Exp.AvgPlayers = x?.Value<float?>("avgPlayers") ?? 0f;
            Exp.AvgStages = x?.Value<float?>("avgStages") ?? 0f;
            // "kinds" and "codes" are nested objects. A missing one yields zeros through the
            // helpers' null handling.
            Exp.Workshop = I(x?["kinds"], "workshop"); Exp.Vanilla = I(x?["kinds"], "vanilla");
            Exp.Local = I(x?["kinds"], "local");
            Exp.Codes = I(x?["codes"], "total"); Exp.CodeUses = I(x?["codes"], "uses");
            Exp.LastAt = L(x, "lastAt");
            Exp.TopBiomes.Clear();
            Exp.TopVanilla.Clear();
            // Both top lists were cleared above, so an answer without them leaves them empty.
            if (x?["topBiomes"] is JArray tb)
                foreach (var b in tb)
                    Exp.TopBiomes.Add((S(b, "id"), S(b, "title"), S(b, "owner"),
                                       I(b, "stages"), I(b, "runs")));
            if (x?["topVanilla"] is JArray tv)
                foreach (var v in tv)
                    Exp.TopVanilla.Add((S(v, "piece"), I(v, "stages")));

            // The lobby tallies are computed locally from the parsed list, not read from the
            // server. Example: a public lobby with 3 players, a private one with 2 and one with
            // empty visibility and 1 player gives public 2, private 1, players 6.
            LobbiesPrivate = LobbiesPublic = LobbyPlayers = 0;
            foreach (var lb in Lobbies)
            {
                if (lb.Private) LobbiesPrivate++; else LobbiesPublic++;
                LobbyPlayers += lb.Players;
            }
            // Contents["map"] always exists because the loop at the top stores every kind in
            // Kinds.
            Plugin.Log.LogInfo($"[Forge/Stats] Statistik geladen: {Contents["map"].Active} Karten, " +
                $"{Users} Konten, {Plays} Plays, {Lobbies.Count} Lobbys ({LobbiesPrivate} privat).");
        }
    }
}
