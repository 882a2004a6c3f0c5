using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Online;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LorviNex.Net
{
    /// <summary>
    /// The expedition of a room, distributed as the expedition itself:
    /// the host puts the composed plan (workshop stages as id + pkg) into
    /// the room props; each guest resolves them the same way on its own
    /// machine – held biomes are used as they are, missing ones are
    /// downloaded into this machine's store under the host's pack, and
    /// the guest composes the expedition itself.
    /// </summary>
    internal static class ExpeditionLobby
    {
        internal const string Key = "pmf.exp";
        internal const string SteamFlag = "pmf.xexp";

        private static string _busyCid;
        private static readonly List<Action<bool>> Waiters = new List<Action<bool>>();
        private const float GrantWaitSeconds = 10f;

        // The room carries the plan JSON deflate-packed (like map stories):
        // 15 platform files of 5000 tiles each sit near 280 KB as plain
        // JSON and would not travel through the room props at all.
        // The packed form is only used when it unpacks back to the exact
        // plain JSON; the Unpack cap must be comfortably above the
        // realistic plan size.
        private const int MaxPlanBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Room prop value for the plan: a byte[] stream when packing
        /// round-trips, the plain JSON string otherwise. Unpack reads both.
        /// </summary>
        internal static string RoomJson => Unpack(SessionState.RoomValue(Key));
        internal static bool InRoom
        {
            get
            {
                // false while the key is absent (or its byte[] empty):
                // the normal state of every lobby without an expedition
                byte[] planBytes = SessionState.RoomValue(Key) as byte[];
                // An empty byte array counts as absent, just like an empty string.
                if (planBytes != null) return planBytes.Length > 0;
                return (SessionState.RoomValue(Key) as string ?? "").Length > 0;
            }
        }

        /// <summary>Why the last composition of this lobby plan failed.</summary>
        internal static string LastFailCid = "";
        internal static string LastFailText = "";

        private sealed class RoomPlan
        {
            [JsonProperty("plan")] public ExpeditionPlan Plan;
            [JsonProperty("resume")] public int Resume;
        }

        /// <summary>Kommt's vom Host, kommt's hierher: Server-Eintrag + Download-Auftrag.</summary>
        internal sealed class RegistryInfo
        {
            internal string Id = "";
            internal string Title = "";
            internal string Cid = "";
            internal int Stages;
            internal List<(string Id, string Pkg)> Biomes = new List<(string, string)>();
        }
        internal static RegistryInfo Hosted { get; private set; }

        /// <summary>
        /// The server id the guests find this expedition under: the
        /// expedition id, sanitized the same way LobbyRegistry does.
        /// </summary>
        private static string ServerId(string id)
        {
            var sb = new StringBuilder();
            foreach (char ch in (id ?? "").ToLowerInvariant())
                sb.Append((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-' ? ch : '_');
            // Leading '_' and '-' are dropped, which includes those produced by replacing other
            // characters. An id like "__x" therefore reduces to "x" before the length rules apply.
            string s = sb.ToString().TrimStart('_', '-');
            // Ids are cut to 48 characters, so long titles that differ only after that share one
            // server id.
            if (s.Length > 48) s = s.Substring(0, 48);
            if (s.Length >= 3) return s;
            // Short ids are padded from "exp" and cut to at least three characters. For example,
            // "a" becomes "aexp" and then "aex", and an empty id becomes "exp".
            return (s + "exp").Substring(0, Math.Max(3, s.Length));
        }

        /// <summary>
        /// The expedition folder's plan, packed for the room props – same
        /// transport as map stories, with the plain text as fallback.
        /// Unpack restores it on every machine.
        /// </summary>
        private static byte[] Pack(string json)
        {
            byte[] raw = Encoding.UTF8.GetBytes(json);
            using (var ms = new MemoryStream())
            {
                using (var zip = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
                    zip.Write(raw, 0, raw.Length);
                return ms.ToArray();
            }
        }

        private static string Unpack(object value)
        {
            // Accept both shapes: plain text (fallback) or the byte stream.
            if (value is string text) return text;
            // A null value, an empty byte array or any other type all read as "no plan".
            if (!(value is byte[] bytes) || bytes.Length == 0) return "";
            try
            {
                using (var input = new MemoryStream(bytes))
                using (var zip = new System.IO.Compression.DeflateStream(input, System.IO.Compression.CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    // Read in chunks with a fixed ceiling: a crafted or
                    // corrupt prop value must not be able to inflate
                    // without bound inside one Read call.
                    var buf = new byte[8192];
                    int n;
                    while ((n = zip.Read(buf, 0, buf.Length)) > 0)
                    {
                        output.Write(buf, 0, n);
                        // The cap is checked after every 8 KB chunk, so the output grows to at
                        // most MaxPlanBytes plus one chunk before it is rejected.
                        if (output.Length > MaxPlanBytes)
                        {
                            // 4096 KB is MaxPlanBytes (4 * 1024 * 1024) expressed in KB.
                            Plugin.Log.LogWarning($"[Forge/Join] Expedition des Raums größer als {4096} KB – verworfen.");
                            return "";
                        }
                    }
                    return Encoding.UTF8.GetString(output.ToArray());
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Forge/Join] Expedition des Raums nicht entpackbar: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Expedition folder → expedition lobby: the plan goes into the
        /// room under the expedition key. Stages that are neither
        /// workshop nor vanilla are held back (the rule "publish first");
        /// vanilla stages ride along as they are.
        /// </summary>
        internal static bool HostAnnounce(string mapDir, string cid,
                                          out string problemDe, out string problemEn)
        {
            problemDe = problemEn = "";
            Hosted = null;
            string path = Path.Combine(mapDir ?? "", "expedition.json");
            if (string.IsNullOrEmpty(mapDir) || !File.Exists(path))
            {
                // The key is only cleared when it is set, which avoids a room write for every
                // lobby without an expedition.
                if (InRoom) SessionState.SetRoom(new Hashtable { [Key] = null }, null, "keine Expedition");
                return false;
            }
            ExpeditionPlan plan;
            int resume = 0, total = 0;
            try
            {
                plan = JsonConvert.DeserializeObject<ExpeditionPlan>(File.ReadAllText(path));
                // Resume stage and stage count come from the loaded map when it loads. Otherwise
                // they stay 0, and the stage count falls back to the plan.
                if (MapLoader.TryLoad(mapDir, out var map, out _) && map?.Expedition != null)
                {
                    resume = map.Expedition.StartStage;
                    total = map.Expedition.Stages?.Count ?? 0;
                }
            }
            catch (Exception ex)
            {
                problemDe = "Expedition unlesbar: " + ex.Message;
                problemEn = "Expedition unreadable: " + ex.Message;
                // Returning true with a problem text means "this is an expedition folder, but
                // nothing was placed in the room".
                return true;
            }
            var unresolved = plan.Stages
                .Where(s => !string.Equals(s.Kind, "workshop", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(s.Kind, "vanilla", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (unresolved.Count > 0)
            {
                // With HideStages, only the number of local stages is shown, never their titles.
                string who = plan.HideStages
                    ? unresolved.Count.ToString()
                    : string.Join(", ", unresolved.Select(s => s.Title ?? s.Id));
                problemDe = "Diese Expedition enthält Biome, die nur bei dir liegen (" + who +
                            ") – erst veröffentlichen, dann können Mitspieler sie laden.";
                problemEn = "This expedition contains biomes that only exist on your PC (" + who +
                            ") – publish them first so others can load them.";
                // The key is cleared, so guests never see a plan whose stages they could not
                // obtain.
                SessionState.SetRoom(new Hashtable { [Key] = null }, null, "Expedition mit lokalen Biomen");
                return true;
            }
            string plainJson = JsonConvert.SerializeObject(new RoomPlan { Plan = plan, Resume = resume },
                                                           Formatting.None);
            byte[] packedBytes = Pack(plainJson);
            // Only the packed form is checked by unpacking it again. If deflate does not give back
            // the exact plain JSON, the room gets the string instead, and Unpack accepts both
            // shapes.
            object planValue = Unpack(packedBytes) == plainJson ? (object)packedBytes : plainJson;
            if (!(planValue is byte[]))
                Plugin.Log.LogWarning("[Forge/Lobby] Expedition: Packen fehlgeschlagen – Plan geht ungepackt in den Raum.");
            // folderIdentity stays unset here: the map folder's own record
            // is what the joiners' local index compares their prefetched
            // entry against, and that one HAS an identity (re-keyed right
            // after Publish) – writing the expedition publish's identity
            // into the room would flag every guest's downloaded copy as
            // stale, forever, since nothing would ever clean it up.
            SessionState.SetRoom(new Hashtable { [Key] = planValue },
                                 null, "Expedition der Lobby");
            // Remember what this lobby is, so the PUBLIC server will show
            // it to the whole registry. A local expedition alone is not
            // announced there: HostPlayServers checks this.
            Hosted = new RegistryInfo
            {
                Id = ServerId(plan.Id),
                Title = plan.Title ?? plan.Id ?? "",
                Cid = cid ?? "",
                Stages = Math.Max(1, total > 0 ? total : plan.Stages.Count),
                Biomes = plan.Stages
                    .Where(s => string.Equals(s.Kind, "workshop", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrEmpty(s.Id))
                    .Select(s => (s.Id, s.Pkg ?? "")).ToList()
            };
            Plugin.Log.LogInfo($"[Forge/Lobby] Expedition '{plan.Title}' im Raum " +
                               $"({plan.Stages.Count} Plätze, {plan.Platform?.Props.Count ?? 0} Plattform-Teile, " +
                               $"{plainJson.Length} Zeichen, gepackt {packedBytes.Length} Bytes) – Mitspieler setzen sie selbst zusammen.");
            return true;
        }

        /// <summary>
        /// Resolve the room's plan on this machine: download missing
        /// workshop biomes into this PC's store (under the host's pack),
        /// then compose. Callback on main thread; false means the room
        /// carries no plan.
        /// Several guests asking for the same room share ONE composition:
        /// the second asker just waits for the first one's mark.
        /// </summary>
        internal static bool GuestEnsure(string cid, Action<bool> done)
        {
            string json = RoomJson;
            if (json.Length == 0) return false;
            // A second request for the cid already being composed only joins the waiters and
            // starts no second compose. A different cid takes over the busy mark, and the waiter
            // list is cleared for it.
            if (_busyCid == cid) { if (done != null) Waiters.Add(done); return true; }   // same lobby – same compose
            _busyCid = cid;
            Waiters.Clear();
            if (done != null) Waiters.Add(done);
            OnlineRunner.Run(Compose(cid, json, ok =>
            {
                // The busy mark is released before any callback runs. That way a callback that
                // calls GuestEnsure again starts a fresh compose instead of queueing onto the
                // finished one.
                // A compose that a later cid has taken over leaves that cid's mark and waiters alone.
                if (_busyCid != cid) return;
                _busyCid = null;
                // The callbacks run on a snapshot of the list, and the list is cleared first, so a
                // callback that adds a waiter does not change the loop it runs in.
                var list = Waiters.ToList();
                Waiters.Clear();
                foreach (var w in list)
                    try { w(ok); }
                    catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Join] Expedition: Rückruf nach dem Zusammensetzen: " + ex.Message); }
            }));
            return true;
        }

        /// <summary>Which grant to download this biome with – from the roster.</summary>
        private static string GrantFor(string biomeId)
        {
            // The roster grant is a space-separated list. A grant belongs to a biome when its key
            // starts with "<biomeId>#".
            foreach (string g in (SessionState.Room.Grant ?? "")
                     .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if ((LobbyRegistry.GrantKey(g) ?? "").StartsWith(biomeId + "#", StringComparison.Ordinal))
                    return g;
            // An empty grant still lets the download run, which works only for public biomes.
            return "";
        }

        private static IEnumerator Compose(string cid, string json, Action<bool> done)
        {
            RoomPlan rp;
            try { rp = JsonConvert.DeserializeObject<RoomPlan>(json); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Forge/Join] Expedition des Raums unlesbar: " + ex.Message);
                done(false);
                yield break;
            }
            if (rp?.Plan == null) { done(false); yield break; }
            Plugin.Log.LogInfo($"[Forge/Join] Raumkarte ist die Expedition '{rp.Plan.Title}' – " +
                               "lade fehlende Biome und setze sie hier zusammen.");

            // building state for the chip/progress line
            SessionState.SetMineThrottled("pmf.dl", 0, 0);

            // Download missing/changed workshop biomes into this machine.
            var need = rp.Plan.Stages.Where(st =>
            {
                if (!string.Equals(st.Kind, "workshop", StringComparison.OrdinalIgnoreCase)) return false;
                string dir = ExpeditionComposer.ResolveDir(st, out _);
                // A stage is fetched when it is not held here, or when the plan names a pkg that
                // differs from the held one. A stage without a pkg accepts any held copy.
                return dir == null || (!string.IsNullOrEmpty(st.Pkg) && PkgOf(dir) != st.Pkg);
            }).ToList();
            // The host's Biom-Grant travels with its Biomen in the room
            // roster: biom-only lobbies must not depend on the room item
            // arriving first, or prefetch disarms for good.
            if (need.Count > 0 && SessionState.Room.Lid.Length > 0 && SessionState.Room.Grant.Length == 0)
            {
                // Real time is used and checked once per frame, so the wait ends after at most 10
                // s, even when the game is paused or slowed.
                float until = Time.realtimeSinceStartup + GrantWaitSeconds;
                while (Time.realtimeSinceStartup < until && SessionState.Room.Grant.Length == 0) yield return null;
                if (SessionState.Room.Grant.Length == 0)
                    Plugin.Log.LogInfo($"[Forge/Join] Kein Biom-Grant nach {GrantWaitSeconds:0} s – lade ohne (geht nur bei öffentlichen Biomen).");
            }
            var jobs = new List<DownloadJob>();
            foreach (var st in need)
            {
                var j = MapDownloader.Ensure(new MapRef
                {
                    Id = st.Id, Kind = "biome", Pkg = st.Pkg ?? "",
                    Title = st.Title ?? st.Id, Grant = GrantFor(st.Id)
                }, null);
                if (j != null) jobs.Add(j);
            }
            while (jobs.Any(j => j.State < JobState.Done)) yield return null;
            var bad = jobs.Where(j => j.State != JobState.Done).ToList();
            if (bad.Count > 0)
            {
                Plugin.Log.LogWarning($"[Forge/Join] Expedition: {bad.Count} Biom(e) nicht ladbar ({string.Join(", ", bad.Select(j => j.Ref.Id + ": " + j.Error))}).");
                // LastFailCid and LastFailText are only set on a download failure. A failed
                // compose leaves them as they were.
                LastFailCid = cid;
                LastFailText = string.Join("; ", bad.Select(j => "„" + (j.Ref.Title ?? j.Ref.Id) + "“: " + j.Progress.ErrorText()));
                // -1 marks the progress line as failed. 100 marks it as complete.
                SessionState.SetMineThrottled("pmf.dl", -1, 0);
                done(false);
                yield break;
            }

            var warnings = new List<string>();
            ExpeditionComposer.Result result = null;
            try { result = ExpeditionComposer.Compose(rp.Plan, warnings,
                                                      rp.Resume, false); }
            catch (Exception ex) { warnings.Add(ex.Message); }
            if (result == null)
            {
                Plugin.Log.LogWarning("[Forge/Join] Expedition zusammensetzen gescheitert: " + string.Join(" · ", warnings));
                SessionState.SetMineThrottled("pmf.dl", -1, 0);
                done(false);
                yield break;
            }
            // The fresh entry must be visible before the caller's resolver
            // lookup runs: the compose lives in this very machine's store.
            MapStore.Reindex(result.Map?.Id);
            // Success means the composed map's content id equals the host's cid. A differing biome
            // version yields a map, but it reports false.
            bool have = MapStore.Has(cid);
            Plugin.Log.LogInfo(have
                ? "[Forge/Join] Expedition zusammengesetzt – cid stimmt mit dem Host überein (" + MapResolver.Short(cid) + ")."
                : "[Forge/Join] Expedition zusammengesetzt, aber die cid weicht vom Host ab (Host " + MapResolver.Short(cid) + ") – andere Biom-Fassung oder Mod-Stand?");
            SessionState.SetMineThrottled("pmf.dl", have ? 100 : -1, 0);
            // Presence is reported only on a cid match, so a mismatching compose never claims to
            // have the host's map.
            if (have) MapResolver.ReportHave("Expedition hier zusammengesetzt");
            done(have);
        }

        private static string PkgOf(string dir)
        {
            var link = MapPublisher.ReadLink(dir);
            // The installed pkg takes precedence over the linked pkg. No link means null, which
            // never equals a plan pkg, so that stage is downloaded again.
            return link == null ? null : MapStore.NormPkg(link.Installed) ?? MapStore.NormPkg(link.Pkg);
        }
    }
}
