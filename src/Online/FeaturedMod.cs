/*
 * Keeps, for each catalog section, the featured mode and pick list that moderators choose, and
 * syncs them with the server. Refresh sends a GET that fills every section named in Kinds. Save
 * sends a PUT for one section with an optional mode and at most MaxPicks ids. Both requests run
 * through the Run coroutine, which clears Busy, reports failures through Moderation, parses the
 * returned "featured" object with Read and raises Version. Busy lets only one request run at a
 * time, and every caller gets its result as (ok, German text, English text).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LorviNex.Online
{
    /// <summary>
    /// Was im Katalog obenauf steht, pro Abschnitt: Karten, Objekte, Items, NPCs.
    /// </summary>
    internal static class FeaturedMod
    {
        /// <summary>
        /// Save cuts the id list to this many before sending, so 15 ids become the first 12.
        /// </summary>
        internal const int MaxPicks = 12;

        internal sealed class Pick
        {
            internal string Id = "", Title = "", Status = "", Visibility = "";
            internal bool Shown;
        }

        internal sealed class Kind
        {
            internal string Mode = "auto";
            internal List<Pick> Picks = new List<Pick>();
        }

        internal static readonly string[] Kinds = { "map", "asset", "item", "npc" };

        /// <summary>
        /// The lookup ignores case, so "Map" and "map" share one entry. Of creates entries lazily
        /// and nothing here removes them.
        /// </summary>
        private static readonly Dictionary<string, Kind> _kinds = new Dictionary<string, Kind>(StringComparer.OrdinalIgnoreCase);

        internal static bool Loaded { get; private set; }
        internal static bool Busy { get; private set; }
        /// <summary>Zählt jede Änderung hoch.</summary>
        internal static int Version { get; private set; }

        /// <summary>
        /// Returns the existing entry, or creates and stores a default one (mode "auto", no picks),
        /// so callers never get null. A null kind throws in the dictionary lookup.
        /// </summary>
        internal static Kind Of(string kind)
        {
            if (!_kinds.TryGetValue(kind, out var k)) _kinds[kind] = k = new Kind();
            return k;
        }

        internal static void Refresh(Action<bool, string, string> done = null)
        {
            if (Busy || !Moderation.Unlocked) { done?.Invoke(false, "Nicht entsperrt.", "Not unlocked."); return; }
            // Busy is set before the coroutine starts and cleared by Run once the response
            // arrives, so any Refresh or Save in between is turned away.
            Busy = true;
            OnlineRunner.Run(Run("GET", "/mod/featured", null, null, done, "geladen", "loaded"));
        }

        internal static void Save(string kind, string mode, List<string> ids, Action<bool, string, string> done)
        {
            if (Busy) { done?.Invoke(false, "Es läuft schon eine Aktion.", "Another action is running."); return; }
            if (!Moderation.Unlocked) { done?.Invoke(false, "Nicht entsperrt.", "Not unlocked."); return; }

            var body = new Dictionary<string, object>();
            // A null mode or null ids leaves that field out of the body, so the PUT can change
            // just one of the two.
            if (mode != null) body["mode"] = mode;
            if (ids != null) body["ids"] = ids.Take(MaxPicks).ToList();

            Busy = true;
            OnlineRunner.Run(Run("PUT", "/mod/featured/" + kind, body, kind, done, "Empfohlen gespeichert.", "Featured saved."));
        }

        /// <summary>
        /// Both requests share this coroutine. On error it reports and stops without touching any
        /// section. On success, a GET updates every section present in the response, and a PUT
        /// updates only the saved section and invalidates the catalog's featured data.
        /// </summary>
        private static IEnumerator Run(string method, string path, object body, string kind,
            Action<bool, string, string> done, string okDe, string okEn)
        {
            JObject res = null; ApiError err = null;
            yield return PmfApi.Send<JObject>(method, path, body, v => res = v, e => err = e, true, Moderation.TokenHeaders());
            // Busy is cleared before the callbacks run, so a done handler can start the next
            // request at once.
            Busy = false;
            if (err != null)
            {
                Moderation.TokenRejected(err);
                Moderation.Describe(err, out var de, out var en);
                Plugin.Log.LogWarning($"[Forge/Featured] {method} {path} abgelehnt: {err}");
                done?.Invoke(false, de, en);
                yield break;
            }

            if (method == "GET" && res?["featured"] is JObject all)
            {
                // Sections missing from the response keep the values they had before.
                foreach (var k in Kinds) if (all[k] is JObject o) Read(Of(k), o);
                Loaded = true;
            }
            else if (kind != null && res?["featured"] is JObject one)
            {
                Read(Of(kind), one);
                Plugin.Log.LogInfo($"[Forge/Featured] {kind}: Modus {Of(kind).Mode}, {Of(kind).Picks.Count} gewählt.");
                OnlineCatalog.InvalidateFeatured();
            }

            // Version rises on every successful response, even one without a "featured" object.
            // Watchers can compare it with a stored value to notice new data.
            Version++;
            done?.Invoke(true, okDe, okEn);
        }

        /// <summary>
        /// Read builds a new Picks list instead of clearing the old one, so a list a caller already
        /// holds keeps its old contents. A missing mode becomes "auto" and missing strings become
        /// "". Shown is true only if the field is explicitly true, and array entries that are not
        /// objects are skipped.
        /// </summary>
        private static void Read(Kind k, JObject o)
        {
            k.Mode = o.Value<string>("mode") ?? "auto";
            k.Picks = new List<Pick>();
            foreach (var t in (o["picks"] as JArray) ?? new JArray())
                if (t is JObject p)
                    k.Picks.Add(new Pick
                    {
                        Id = p.Value<string>("id") ?? "",
                        Title = p.Value<string>("title") ?? "",
                        Status = p.Value<string>("status") ?? "",
                        Visibility = p.Value<string>("visibility") ?? "",
                        Shown = p.Value<bool?>("shown") == true,
                    });
        }
    }
}
