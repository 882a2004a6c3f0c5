/*
 * Holds the data shapes exchanged with the workshop API and the code that manages content that is
 * already published. Manifest turns a file list into a canonical JSON text and hashes it with
 * SHA-256, so a whole list reduces to one lowercase hex string. ContentManage runs as Unity
 * coroutines. SetVisibility and Unpublish first obtain a session through PmfSession.Ensure, then
 * send one request through PmfApi.Send. On success they update or detach the .forge-online.json
 * link in the content directory and invalidate OnlineCatalog. Both share the static Busy flag, so
 * only one of them can run at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace LorviNex.Online
{
    // ------------------------------------------------------------------
    // Modelle (JSON-Felder spiegeln die Antworten der Workshop-API wider)
    // ------------------------------------------------------------------

    internal sealed class ApiError
    {
        public int Status;            // 0 = keine Verbindung / Timeout
        public string Code = "";
        public string Message = "";
        public int RetryAfterSec;
        public int AttemptsLeft = -1;
        public long BannedUntil = -1;
        public string BanReason = "";
        public string Suggestion = "";

        public bool Offline => Status == 0;
        public bool Canceled => Code == "canceled";

        /// <summary>
        /// Example: Status 429, Code "rate_limited" and an empty Message give "HTTP 429
        /// rate_limited"; with Message "slow down" the result is "HTTP 429 rate_limited (slow
        /// down)".
        /// </summary>
        public override string ToString() => $"HTTP {Status} {Code}" + (string.IsNullOrEmpty(Message) ? "" : $" ({Message})");

        /// <summary>
        /// Local errors carry Status -1, so they are neither Offline (which needs 0) nor a real
        /// HTTP status; callers tell them apart by Code, such as "busy" or "no_session" below.
        /// </summary>
        internal static ApiError Local(string code, string message = "") =>
            new ApiError { Status = -1, Code = code, Message = message ?? "" };
    }

    internal sealed class MapRef
    {
        public string Id = "";
        public string Title = "";
        public int Rev;
        public string Cid = "";
        public string Pkg = "";
        public string Kind = "map";      // map | asset | item | npc | biome | expedition
        public string Visibility = "public";
        public int Stages;
        public long Size;
        public string Author = "";
        public string Grant = "";
        public int Files;

        internal bool IsExpedition => Kind == "expedition";
    }

    internal sealed class ManifestFile
    {
        public string Path = "";
        public string Sha256 = "";
        public long Size;
        public int Mode;
    }

    internal sealed class Manifest
    {
        public string Id = "";
        public string Cid = "";
        public int Rev;
        public string Title = "";
        public string Visibility = "";
        /// <summary>
        /// JsonProperty maps the JSON keys "sha256" and "type" onto Sha and Kind; the other fields
        /// rely on Newtonsoft's default name matching, which ignores case when reading.
        /// </summary>
        [JsonProperty("sha256")] public string Sha = "";
        [JsonProperty("type")] public string Kind = "map";
        public long TotalSize;
        public List<ManifestFile> Files = new List<ManifestFile>();

        /// <summary>Kanonisches JSON für die Manifest-Signatur: die Files-Liste aufsteigend nach path, je
        /// { path, sha256, size, mode } als Objekt; kein Zeilenumbruch, kein Leerraum zwischen den Schlüsseln.</summary>
        internal static string CanonicalJson(IReadOnlyList<ManifestFile> files)
        {
            // The capacity is only a size estimate; a null or empty list yields "[]".
            var sb = new StringBuilder(64 + (files != null ? files.Count : 0) * 120);
            sb.Append('[');
            bool first = true;
            // Ordinal sorting compares UTF-16 code units, so "A.txt" comes before "b.txt" (0x41 <
            // 0x62) on every machine and culture; a null Path sorts and is written as "".
            foreach (var f in (files ?? new List<ManifestFile>()).OrderBy(x => x.Path ?? "", StringComparer.Ordinal))
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"path\":"); JsonString(sb, f.Path ?? "");
                // Lowercasing makes uppercase and lowercase spellings of the same digest produce
                // identical text.
                sb.Append(",\"sha256\":"); JsonString(sb, (f.Sha256 ?? "").ToLowerInvariant());
                // Invariant formatting writes plain digits, so for example one file {path
                // "maps/a.json", sha "AB12", size 12, mode 0} becomes
                // [{"path":"maps/a.json","sha256":"ab12","size":12,"mode":0}] regardless of
                // locale.
                sb.Append(",\"size\":").Append(f.Size.ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"mode\":").Append(f.Mode.ToString(CultureInfo.InvariantCulture));
                sb.Append('}');
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>Inhalts-Hash der Dateiliste (SHA-256 über <see cref="CanonicalJson"/>).</summary>
        internal static string ComputeSha(IReadOnlyList<ManifestFile> files)
        {
            // The hash runs over the UTF-8 bytes of that exact text and yields 64 lowercase hex
            // characters, so any change to ordering, escaping or number formatting in
            // CanonicalJson changes every digest.
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(CanonicalJson(files))));
        }

        internal static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            // "x2" gives exactly two lowercase digits per byte, e.g. 0x0A becomes "0a" and 0xFF
            // becomes "ff".
            foreach (var x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>Schreibt einen String als JSON-Literal: Anführungszeichen/Backslash escaped, Steuercodes →
        /// \n \r \t \b \f sonst \u00XX, gültige Surrogat-Paare bleiben roh, einzeln stehende Surrogate werden
        /// als \uXXXX geschrieben.</summary>
        private static void JsonString(StringBuilder sb, string s)
        {
            sb.Append('"');
            // An index loop is used rather than foreach so that a surrogate pair can consume two
            // chars in one step.
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                        { sb.Append(c).Append(s[i + 1]); i++; }
                        else if (char.IsSurrogate(c))
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }

    internal sealed class UploadLimits
    {
        /// <summary>
        /// The defaults are in bytes: 150 MiB (157,286,400) for the packed upload and for each
        /// file, 500 MiB unpacked, and 1 GiB (1,073,741,824) for both the total quota and the daily
        /// limit.
        /// </summary>
        public long MaxPackedBytes = 150L * 1024 * 1024;
        public long MaxUnpackedBytes = 500L * 1024 * 1024;
        public long MaxFileBytes = 150L * 1024 * 1024;
        public int MaxTexturePx = 2048;
        public int MaxModelTriangles = 100000;
        public long QuotaBytes = 1024L * 1024 * 1024;
        public long QuotaUsedBytes;
        public long DailyBytes = 1024L * 1024 * 1024;
        public long DailyUsedBytes;

        /// <summary>
        /// Every access builds a new object, so a caller that changes its fields does not alter the
        /// defaults others get.
        /// </summary>
        internal static UploadLimits Defaults => new UploadLimits();
    }

    internal sealed class LobbyInfo
    {
        public string LobbyId = "";
        public string Name = "";
        public MapRef Map;
        public string HostName = "";
        public int Players;
        public int MaxPlayers;
        public string Region = "";
        public int HostPingMs;
        public bool FriendlyFire;
        public bool LateJoin = true;
        public string State = "";
        public string TeamMode = "";
        public bool Compatible;
        public bool Downloadable;
        public string Visibility = "";
        public bool HasCode;
    }

    internal sealed class SessionReply
    {
        public string Token = "";
        public long ExpiresAt;
        public string Level = "";
        public string SteamId = "";
        public string PersonaName = "";
    }

    internal sealed class ErrorBody
    {
        public string Error = "";
        public string Code = "";
        public string Message = "";
        public int RetryAfterSec;
        /// <summary>
        /// Unlike ApiError's fields, which start at -1, AttemptsLeft and Until are nullable here,
        /// so an absent JSON key stays null.
        /// </summary>
        public int? AttemptsLeft;
        public long? Until;
        public string Reason;
        public string Suggestion;
    }

    internal static class ContentManage
    {
        /// <summary>Datei, in die die gelöste Verknüpfung .forge-online.json verschoben wird.</summary>
        internal const string RemovedLinkFile = ".forge-online.removed.bak";

        /// <summary>
        /// Set before the first yield and cleared in a finally block, so a call made while another
        /// one is suspended fails at once with "busy"; BusyId holds the running item's id, or ""
        /// when idle or when the id is null.
        /// </summary>
        internal static bool Busy { get; private set; }
        internal static string BusyId { get; private set; } = "";

        /// <summary>Pluralpfad im Register für einen Inhaltstyp.</summary>
        internal static string Plural(string kind)
        {
            // Any unknown or null kind, including "map", falls back to "maps"; e.g. "npc" gives
            // "npcs".
            switch (kind)
            {
                case "asset": return "assets";
                case "item": return "items";
                case "npc": return "npcs";
                case "biome": return "biomes";
                case "expedition": return "expeditions";
                default: return "maps";
            }
        }

        private static string ContentPath(string kind, string id, string dir)
        {
            // Example: kind "map" with id "my map" gives "/maps/my%20map", or "/biomes/my%20map"
            // when the directory's map.json marks a biome; EscapeDataString also escapes '/', so
            // the id stays one path segment.
            if (kind == "map" && IsBiomeDir(dir)) kind = "biome";
            return "/" + Plural(kind) + "/" + Uri.EscapeDataString(id);
        }

        private static bool IsBiomeDir(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            // A missing or unreadable map.json or invalid JSON lands in the catch and counts as
            // not a biome.
            try { return JsonConvert.DeserializeObject<LorviNex.Format.PeakMap>(File.ReadAllText(Path.Combine(dir, "map.json")))?.IsBiome == true; }
            catch { return false; }
        }

        /// <summary>PATCH sichtbarkeit des eigenen Inhalts. Bei Erfolg wird die lokale .forge-online.json angepasst.</summary>
        internal static System.Collections.IEnumerator SetVisibility(string kind, string id, string dir,
            string visibility, Action<ApiError, JObject> done)
        {
            // "private" is sent as "unlisted"; any other value, including null, is sent as
            // "public".
            visibility = visibility == "unlisted" || visibility == "private" ? "unlisted" : "public";
            if (Busy) { done?.Invoke(ApiError.Local("busy", "Ein anderer Vorgang läuft noch."), null); yield break; }
            Busy = true; ContentManage.BusyId = id ?? "";
            try
            {
                bool signed = false;
                // signed stays false unless Ensure's callback reports success.
                yield return PmfSession.Ensure(ok => { signed = ok; });
                // On failure this reports PmfSession.LastError, or a local no_session error when
                // that is null, and always passes a null reply.
                if (!signed) { done?.Invoke(PmfSession.LastError ?? ApiError.Local("no_session", "Anmeldung fehlgeschlagen"), null); yield break; }
                JObject reply = null; ApiError err = null;
                yield return PmfApi.Send<JObject>("PATCH", ContentPath(kind, id, dir),
                    new JObject { ["visibility"] = visibility }, r => reply = r, e => err = e, true, null);
                if (err != null)
                {
                    Plugin.Log.LogWarning($"[Online] Sichtbarkeit von {kind} '{id}' → {visibility} fehlgeschlagen: {err}");
                    done?.Invoke(err, null); yield break;
                }
                // The server's own visibility value wins; the requested one is used only when the
                // reply is null or lacks the key.
                string newVis = reply?.Value<string>("visibility") ?? visibility;
                // Only on success are the local link, the catalog and the caller updated, in that
                // order.
                UpdateLinkVisibility(dir, id, newVis);
                OnlineCatalog.Invalidate();
                Plugin.Log.LogInfo($"[Online] Sichtbarkeit von {kind} '{id}' ist jetzt {newVis}.");
                done?.Invoke(null, reply);
            }
            finally { Busy = false; ContentManage.BusyId = ""; }
        }

        /// <summary>DELETE /{collection}/{id}: entfernt den Inhalt aus dem Online-Workshop; danach (auch bei 404)
        /// wird die lokale Verknüpfung gelöst.</summary>
        internal static System.Collections.IEnumerator Unpublish(string kind, string id, string dir, Action<ApiError> done)
        {
            // The same busy rule applies here, since both coroutines share the flag.
            if (Busy) { done?.Invoke(ApiError.Local("busy", "Ein anderer Vorgang läuft noch.")); yield break; }
            Busy = true; ContentManage.BusyId = id ?? "";
            try
            {
                bool signed = false;
                yield return PmfSession.Ensure(ok => { signed = ok; });
                if (!signed) { done?.Invoke(PmfSession.LastError ?? ApiError.Local("no_session", "Anmeldung fehlgeschlagen")); yield break; }
                ApiError err = null;
                yield return PmfApi.Send<JObject>(UnityWebRequest.kHttpVerbDELETE, ContentPath(kind, id, dir), null, _ => { }, e => err = e, true, null);
                // A 404 is turned into success so that the link is still detached; any other error
                // leaves the link untouched.
                if (err != null && err.Status == 404)
                {
                    // Kein Serverfehler: der Server kennt den Inhalt nicht (schon aufgeräumt, Name gewechselt,
                    // anderes Konto) – die lokale Verknüpfung soll trotzdem gelöst werden.
                    Plugin.Log.LogInfo($"[Online] {kind} '{id}' gibt es online schon nicht mehr – Verknüpfung wird trotzdem gelöst.");
                    err = null;
                }
                if (err != null)
                {
                    Plugin.Log.LogWarning($"[Online] Entfernen von {kind} '{id}' aus dem Online-Workshop fehlgeschlagen: {err}");
                    done?.Invoke(err); yield break;
                }
                // Reached only after a successful delete or a 404.
                DetachLink(dir, id);
                OnlineCatalog.Invalidate();
                Plugin.Log.LogInfo($"[Online] {kind} '{id}' aus dem Online-Workshop entfernt (Status removed).");
                done?.Invoke(null);
            }
            finally { Busy = false; ContentManage.BusyId = ""; }
        }

        /// <summary>Setzt <c>visibility</c> in <c>.forge-online.json</c>, wenn die Verknüpfung zu <paramref name="id"/> gehört.</summary>
        internal static void UpdateLinkVisibility(string dir, string id, string visibility)
        {
            if (string.IsNullOrEmpty(dir)) return;
            var l = MapPublisher.ReadLink(dir);
            // Ids are compared case-insensitively; a link that belongs to a different id is left
            // alone.
            if (l == null || !string.Equals(l.Id, id, StringComparison.OrdinalIgnoreCase)) return;
            // An unchanged value skips both the write and ContentPublisher.Forget.
            if (l.Visibility == visibility) return;
            l.Visibility = visibility;
            MapPublisher.WriteLink(dir, l);
            ContentPublisher.Forget(dir);
        }

        /// <summary>Verknüpfung zum Online-Workshop lösen: <c>.forge-online.json</c> wird nach
        /// <c>.forge-online.removed.bak</c> verschoben und mit einem Zeitstempel versehen. Wirkt nur, wenn die
        /// Verknüpfung zu <paramref name="id"/> gehört oder <paramref name="id"/> leer ist.</summary>
        internal static void DetachLink(string dir, string id)
        {
            if (string.IsNullOrEmpty(dir)) return;
            // Any failure in this block only logs a warning, and then ContentPublisher.Forget and
            // LinkChanged are not called.
            try
            {
                var l = MapPublisher.ReadLink(dir);
                // An empty id detaches whatever link is present; with no readable link nothing
                // happens.
                if (l == null || (!string.IsNullOrEmpty(id) && !string.Equals(l.Id, id, StringComparison.OrdinalIgnoreCase))) return;
                var link = Path.Combine(dir, ".forge-online.json");
                var removed = Path.Combine(dir, RemovedLinkFile);
                // File.Move throws when the destination exists, so an older backup is deleted
                // first and only one backup is kept.
                if (File.Exists(removed)) File.Delete(removed);
                File.Move(link, removed);
                // A failed append is ignored because the move has already happened, so the link
                // still counts as detached.
                try { File.AppendAllText(removed, Environment.NewLine + "// entfernt " + DateTime.UtcNow.ToString("o") + Environment.NewLine,
                    new UTF8Encoding(false)); } catch { }
                ContentPublisher.Forget(dir);
                MapPublisher.LinkChanged(dir);
                Plugin.Log.LogInfo($"[Online] Verknüpfung gelöst: {link} → {Path.GetFileName(removed)}.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Online] Verknüpfung lösen: {e.Message}"); }
        }
    }
}
