/*
 * Coroutine-based client calls for workshop expeditions, all sent through PmfApi. Roll and ByCode
 * both hand a Rolled response to their ok callback. Publish writes an ExpeditionPlan to a
 * temporary JSON file and then runs a three-step upload: create, upload the file, finalize.
 * ReportStart posts a start report in the background through OnlineRunner. Roll and Publish first
 * await PmfSession.Ensure, and Text and PublishText turn an ApiError into a localized message for
 * the player. The only shared state is the key and time of the last reported start, which
 * suppresses repeated reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Format;
using UnityEngine.Networking;

namespace LorviNex.Online
{
    /// <summary>Workshop expeditions: rolling an expedition from the catalog,
    /// resolving a shared code to the same list, publishing expedition plans
    /// and reporting expedition starts.</summary>
    internal static class ExpeditionApi
    {

        /// <summary>One vanilla slot of a roll: position, level piece and
        /// optional pool variant.</summary>
        internal sealed class VanillaSlot
        {
            [JsonProperty("index")] public int Index;
            [JsonProperty("piece")] public string Piece;
            /// <summary>
            /// Variant is left out of the JSON when null, so a slot without a pool variant sends
            /// only index and piece.
            /// </summary>
            [JsonProperty("variant", NullValueHandling = NullValueHandling.Ignore)] public string Variant;
        }

        /// <summary>POST /expeditions/roll</summary>
        internal static IEnumerator Roll(int seed, int count, IEnumerable<string> sizes, List<VanillaSlot> vanilla,
                                         Action<Rolled> ok, Action<ApiError> fail)
        {
            // An empty size list still sends an empty filter object, so the request always carries
            // a filter key.
            var filter = new Dictionary<string, object>();
            // A null sizes argument means no size restriction.
            var want = new List<string>(sizes ?? Array.Empty<string>());
            if (want.Count > 0) filter["size"] = want;
            var body = new Dictionary<string, object>
            {
                ["seed"] = seed,
                ["count"] = count,
                ["filter"] = filter,
                ["order"] = "shuffle"
            };
            // Vanilla slots only when some are named.
            if (vanilla != null && vanilla.Count > 0) body["vanilla"] = vanilla;
            // Roll goes ahead even when session setup fails; the result only decides whether the
            // request is sent with a session.
            bool session = false;
            yield return PmfSession.Ensure(v => session = v);
            yield return PmfApi.Send("POST", "/expeditions/roll", body, ok, fail, session: session);
        }

        /// <summary>GET /expeditions/code/{code} – same list as the roll.</summary>
        internal static IEnumerator ByCode(string code, Action<Rolled> ok, Action<ApiError> fail)
        {
            // Normalizes the code so that " ab-cd 12" and "ABCD12" resolve alike: it trims, drops
            // hyphens and spaces, uppercases, then escapes the result for the URL path. A null
            // code becomes an empty one.
            string clean = (code ?? "").Trim().Replace("-", "").Replace(" ", "").ToUpperInvariant();
            yield return PmfApi.Get("/expeditions/code/" + Uri.EscapeDataString(clean), ok, fail);
        }

        /// <summary>Veröffentlicht einen Expeditionsplan: Upload anlegen, Datei
        /// hochladen, abschließen. ok erhält Inhalts-Id und Revision.</summary>
        internal static IEnumerator Publish(ExpeditionPlan plan, string contentId, string visibility,
                                            Action<string, int> ok, Action<ApiError> fail)
        {
            bool signed = false;
            yield return PmfSession.Ensure(s => signed = s);
            // Publishing, unlike rolling, needs a session. Without one, fail gets a local
            // no_session error and no file is written.
            if (!signed)
            {
                fail(ApiError.Local("no_session", Loc.Tr("Anmeldung am Workshop fehlgeschlagen.", "Workshop sign-in failed.")));
                yield break;
            }
            // A fresh GUID gives each call its own temp file. The finally block below deletes it
            // whatever the outcome.
            string file = Path.Combine(Path.GetTempPath(), "pmf_expedition_" + Guid.NewGuid().ToString("N") + ".json");
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(plan, Formatting.Indented));
            File.WriteAllBytes(file, bytes);
            string sha;
            // The hash covers exactly the bytes written to the file and is sent as lowercase hex
            // without hyphens, together with the byte length.
            using (var hash = SHA256.Create())
                sha = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            try
            {
                var meta = new JObject
                {
                    ["title"] = plan.Title ?? "",
                    ["description"] = string.Join(" → ", plan.Stages.Select(s => plan.HideStages ? "?" : s.Title ?? s.Piece ?? s.Id)),
                    ["visibility"] = visibility,
                    ["tags"] = new JArray(),
                    ["localId"] = plan.Id
                };
                var request = new JObject
                {
                    ["type"] = "expedition",
                    ["sha256"] = sha,
                    ["size"] = bytes.Length,
                    ["meta"] = meta
                };
                // A known contentId targets existing content; otherwise the plan's local id is
                // offered as desiredId for new content.
                if (!string.IsNullOrEmpty(contentId)) request["contentId"] = contentId;
                else request["desiredId"] = plan.Id;

                JObject created = null;
                // The callbacks only store results. The checks after each yield decide whether to
                // go on, and err is shared by all three steps, so any failure ends the chain.
                ApiError err = null;
                yield return PmfApi.Send("POST", "/uploads", request,
                    (Action<JObject>)(r => created = r), (Action<ApiError>)(x => err = x), session: true);
                if (err != null) { fail(err); yield break; }

                // A null response or a missing uploadId both end up as an empty string, which is
                // reported as bad_response.
                string uploadId = (string)created?["uploadId"] ?? "";
                if (uploadId.Length == 0)
                {
                    fail(ApiError.Local("bad_response", "uploadId fehlt"));
                    yield break;
                }

                // Progress is not surfaced: a fresh TransferProgress, a cancel check that always
                // returns false and an ignored success result. Only an error is kept.
                yield return PmfApi.Upload<JObject>("/uploads/" + uploadId, file, new TransferProgress(TransferKind.Upload),
                    () => false, _ => { }, x => err = x);
                if (err != null) { fail(err); yield break; }

                JObject fin = null;
                yield return PmfApi.Send("POST", "/uploads/" + uploadId + "/finalize", new JObject(),
                    (Action<JObject>)(r => fin = r), (Action<ApiError>)(x => err = x), session: true);
                if (err != null) { fail(err); yield break; }

                // Any state other than "done" fails. The reason is the first error's "code:
                // detail", else the state itself, else "?".
                if ((string)fin?["state"] != "done")
                {
                    var errors = fin?["errors"] as JArray;
                    string why = errors != null && errors.Count > 0
                        ? (string)errors[0]["code"] + ": " + (string)errors[0]["detail"]
                        : (string)fin?["state"] ?? "?";
                    fail(ApiError.Local("publish_failed", why));
                    yield break;
                }
                // ok gets the server's content id and revision, falling back to the plan id and
                // revision 1 when these are missing.
                ok((string)fin["content"]?["id"] ?? plan.Id, ((int?)fin["content"]?["rev"]).GetValueOrDefault(1));
            }
            finally
            {
                // Delete errors are swallowed, so cleanup never replaces the real outcome.
                try { File.Delete(file); } catch { }
            }
        }

        /// <summary>Zuletzt gemeldeter Start („mapId|stages…"): derselbe Start
        /// wird innerhalb von fünf Minuten nur einmal gemeldet.</summary>
        private static string _lastStartKey = "";
        /// <summary>
        /// The large negative start means no time window applies before the first report.
        /// </summary>
        private static float _lastStartAt = -1e9f;

        /// <summary>
        /// Fire-and-forget: returns silently when online use is off or the map has no expedition
        /// stages. Exceptions are logged as warnings and never reach the caller.
        /// </summary>
        internal static void ReportStart(string mapDir, PeakMap map, bool lobby, int players)
        {
            try
            {
                if (OnlineRunner.Instance == null || !OnlineConfig.IsEnabled) return;
                if (map?.Expedition?.Stages == null || map.Expedition.Stages.Count == 0) return;
                var stages = new List<Dictionary<string, object>>();
                // Stage details come from expedition.json in the map folder. A missing, unreadable
                // or malformed file is treated as absent, and the run's own stages are used
                // instead.
                string src = string.IsNullOrEmpty(mapDir) ? null : Path.Combine(mapDir, "expedition.json");
                ExpeditionPlan plan = null;
                if (src != null && File.Exists(src))
                {
                    try { plan = JsonConvert.DeserializeObject<ExpeditionPlan>(File.ReadAllText(src)); }
                    catch { plan = null; }
                }
                if (plan?.Stages != null && plan.Stages.Count > 0)
                {
                    // Planquelle: jede Station melden (höchstens 32).
                    foreach (var st in plan.Stages)
                    {
                        var o = new Dictionary<string, object>();
                        // Kinds other than workshop and vanilla are reported as local. Ids are
                        // trimmed, piece and variant are sent only for vanilla, and size is sent
                        // only for non-vanilla stages.
                        string kind = st.Kind == "workshop" || st.Kind == "vanilla" ? st.Kind : "local";
                        o["kind"] = kind;
                        if (kind == "workshop" && !string.IsNullOrWhiteSpace(st.Id)) o["id"] = st.Id.Trim();
                        if (kind == "vanilla" && !string.IsNullOrWhiteSpace(st.Piece)) o["piece"] = st.Piece;
                        if (kind == "vanilla" && !string.IsNullOrWhiteSpace(st.Variant)) o["variant"] = st.Variant;
                        if (kind != "vanilla" && !string.IsNullOrWhiteSpace(st.Size)) o["size"] = st.Size;
                        stages.Add(o);
                    }
                }
                else
                {
                    // Fallback: die Lauf-Planung selbst ist die Wahrheit – Vanilla-Stufen als solche melden.
                    foreach (var st in map.Expedition.Stages)
                        stages.Add(new Dictionary<string, object> { { "kind", (st.Native.HasValue || st.Level.HasValue) ? "vanilla" : "local" } });
                }
                // Both sources are capped at 32 stages. The key below is built from the capped
                // list.
                if (stages.Count > 32) stages = stages.Take(32).ToList();
                // The key includes the serialized stages, so the same map with a different stage
                // list counts as a new start.
                string key = map.Id + "|" + JsonConvert.SerializeObject(stages);
                float now = UnityEngine.Time.realtimeSinceStartup;
                // Example: a key reported at 100 s and again at 250 s is dropped the second time;
                // at 401 s it is reported again. Only the last key is remembered, so alternating
                // between two maps reports every start.
                if (key == _lastStartKey && now - _lastStartAt < 300f) return;
                _lastStartKey = key;
                _lastStartAt = now;
                // Players are clamped to 1..64 (0 becomes 1, 100 becomes 64), and the start stage
                // to 0..31.
                var body = new Dictionary<string, object>
                {
                    { "mode", lobby ? "lobby" : "solo" }, { "players", Math.Max(1, Math.Min(64, players)) },
                    { "startStage", Math.Max(0, Math.Min(31, map.Expedition.StartStage)) },
                    { "forgeVersion", "0.5.1" }, { "stages", stages },
                };
                // The request runs as a coroutine on OnlineRunner, so ReportStart returns before
                // any response.
                OnlineRunner.Run(ReportStartRun(body, stages.Count, lobby, players));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Forge/Online] Expeditionsstart melden: {e.Message}");
            }
        }

        /// <summary>
        /// Moderation token headers are added when Moderation.Unlocked is set. The log line records
        /// whether the server's counted flag came back true.
        /// </summary>
        private static IEnumerator ReportStartRun(Dictionary<string, object> body, int stages, bool lobby, int players)
        {
            JObject res = null; ApiError e = null;
            yield return PmfApi.Send("POST", "/expeditions/started", body,
                (Action<JObject>)(v => res = v), (Action<ApiError>)(x => e = x), session: true,
                headers: Moderation.Unlocked ? Moderation.TokenHeaders() : null);
            if (e != null) Plugin.Log.LogWarning($"[Forge/Online] Expeditionsstart melden: {e}");
            else Plugin.Log.LogInfo($"[Forge/Online] Expeditionsstart gemeldet ({(lobby ? $"Lobby, {players} Spieler" : "solo")}, {stages} Biome, " +
                $"{(res?.Value<bool?>("counted") == true ? "gezählt" : "nicht gezählt")}{(Moderation.Unlocked ? ", als Moderations-Test" : "")}).");
        }

        /// <summary>
        /// A 404 means the server has no expedition publishing. Otherwise the result is the error
        /// code plus message, or the code alone when the message is blank.
        /// </summary>
        internal static string PublishText(ApiError e)
        {
            if (e == null) return "";
            if (e.Status == 404)
                return Loc.Tr("Der Workshop-Server kennt Expeditionen noch nicht (Server-Update ausstehend).",
                              "The workshop server doesn't know expeditions yet (server update pending).");
            string msg = string.IsNullOrWhiteSpace(e.Message) ? e.Code : e.Code + ": " + e.Message;
            return Loc.Tr("Veröffentlichen abgelehnt – ", "Publishing rejected – ") + msg;
        }

        internal static string Text(ApiError e, bool code)
        {
            if (e == null) return "";
            // The code flag marks a code lookup: a 404 with not_found there means the code is
            // unknown, and any other 404 is read as missing server support.
            if (e.Status == 404 && code && e.Code == "not_found")
                return Loc.Tr("Diesen Code gibt es nicht.", "This code doesn't exist.");
            if (e.Status == 404)
                return Loc.Tr("Der Workshop-Server kann noch keine Expeditionen würfeln (Server-Update ausstehend).",
                              "The workshop server can't roll expeditions yet (server update pending).");
            // A 422 is shown as "no matching biomes"; every other error falls back to PmfApi.Text.
            if (e.Status == 422)
                return Loc.Tr("Keine passenden Biome im Workshop – gewürfelt wird aus öffentlichen Biomen und deinen eigenen veröffentlichten (Größen-Auswahl prüfen).",
                              "No matching biomes in the workshop – rolls use public biomes and your own published ones (check the size selection).");
            return PmfApi.Text(e);
        }

        /// <summary>Response shape, shared by roll and code resolution.</summary>
        internal sealed class Rolled
        {
            [JsonProperty("seed")] public int Seed;
            [JsonProperty("available")] public int Available;
            /// <summary>
            /// Field initializers keep these values when the response leaves a key out, so Stages,
            /// Code and Display are not null in that case.
            /// </summary>
            [JsonProperty("stages")] public List<Stage> Stages = new List<Stage>();
            /// <summary>Code produced by the server; empty when the server sends none.</summary>
            [JsonProperty("code")] public string Code = "";
            [JsonProperty("display")] public string Display = "";
        }

        internal sealed class Stage
        {
            /// <summary>
            /// A stage without a kind is treated as a workshop stage.
            /// </summary>
            [JsonProperty("kind")] public string Kind = "workshop";
            [JsonProperty("id")] public string Id = "";
            [JsonProperty("rev")] public int Rev;
            [JsonProperty("title")] public string Title = "";
            [JsonProperty("pkg")] public string Pkg = "";
            [JsonProperty("size")] public string Size = "";
            [JsonProperty("length")] public float Length;
            [JsonProperty("gain")] public float Gain;
            [JsonProperty("estMinutes")] public float EstMinutes;
            // Vanilla-quest fields – null unless sent:
            [JsonProperty("piece")] public string Piece;
            [JsonProperty("variant")] public string Variant;
            // Picker data – all defaulted:
            [JsonProperty("character")] public string Character = "";
            [JsonProperty("status")] public string Status = "";
        }
    }
}
