/*
 * Fetches server announcements for players and lets moderators create, edit, hide, show and delete
 * them. Touch starts the player load through OnlineRunner at most once per ten minutes unless
 * forced; Load parses each JSON object in the "news" array into a NewsItem and replaces the shared
 * Items list. The moderator calls go through Start or ModRefresh, and the ModBusy flag lets only
 * one moderator request run at a time. After a successful change, ModRun reloads both the
 * moderator list and the player feed, and Version goes up after every successful list load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Photon.Pun;
using Photon.Realtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorviNex.Online
{
    /// <summary>
    /// One announcement as the server sends it, with German and English title and text; fields
    /// missing from the JSON fall back to the defaults set here.
    /// </summary>
    internal sealed class NewsItem
    {
        public long Id;
        public string Kind = "motd";
        public string TitleDe = "";
        public string TitleEn = "";
        public string TextDe = "";
        public string TextEn = "";
        public string Version;
        public string Url;
        public bool Active = true;
        public long CreatedAt;

        /// <summary>
        /// HasUpdate and the Body version field both depend on this exact, case-sensitive Kind
        /// string.
        /// </summary>
        internal bool IsUpdate
        {
            get { return Kind == "update"; }
        }

        internal string Title
        {
            // Passes the German title and an English title to Loc.Tr; an empty English title is
            // replaced by the German one, so German text appears in both slots.
            get { return Loc.Tr(TitleDe, string.IsNullOrEmpty(TitleEn) ? TitleDe : TitleEn); }
        }

        internal string Text
        {
            get { return Loc.Tr(TextDe, string.IsNullOrEmpty(TextEn) ? TextDe : TextEn); }
        }

        /// <summary>
        /// Keys that are missing or null get defaults: id 0, kind "motd", empty texts, active true,
        /// createdAt 0; version and url may stay null.
        /// </summary>
        internal static NewsItem From(JObject o)
        {
            return new NewsItem
            {
                Id = o.Value<long?>("id") ?? 0,
                Kind = o.Value<string>("kind") ?? "motd",
                TitleDe = o.Value<string>("titleDe") ?? "",
                TitleEn = o.Value<string>("titleEn") ?? "",
                TextDe = o.Value<string>("textDe") ?? "",
                TextEn = o.Value<string>("textEn") ?? "",
                Version = o.Value<string>("version"),
                Url = o.Value<string>("url"),
                Active = o.Value<bool?>("active") ?? true,
                CreatedAt = o.Value<long?>("createdAt") ?? 0
            };
        }
    }

    // Spieler-Feed: Ankündigungen vom Server.
    internal static class News
    {
        /// <summary>
        /// Replaced as a whole on each successful load and never changed in place, so a reference
        /// taken earlier keeps the old contents.
        /// </summary>
        internal static List<NewsItem> Items { get; private set; } = new List<NewsItem>();
        internal static bool Loaded { get; private set; }

        // Hochgezählt bei jedem frischen Laden.
        internal static int Version { get; private set; }

        /// <summary>
        /// Starting far in the past makes the first Touch pass the freshness check: at 5 s, 5 -
        /// (-9999) = 10004, which is at least 600.
        /// </summary>
        private static float _at = -9999f;
        /// <summary>
        /// Set by Touch and cleared by Load once the request returns, so overlapping player loads
        /// are dropped rather than queued.
        /// </summary>
        private static bool _busy;

        // Unter zehn Minuten wird nicht neu geladen.
        private const float FreshSec = 600f;

        /// <summary>
        /// True when any loaded item has Kind "update"; false while nothing has been loaded.
        /// </summary>
        internal static bool HasUpdate
        {
            get
            {
                foreach (var n in Items)
                {
                    if (n.IsUpdate) return true;
                }

                return false;
            }
        }

        internal static void Touch(bool force = false)
        {
            if (_busy || !OnlineConfig.IsEnabled || OnlineRunner.Instance == null) return;
            // _at is stamped when a load starts, not when it succeeds, so a failed request also
            // blocks reloads for ten minutes unless force is set.
            if (!force && Time.unscaledTime - _at < FreshSec) return;

            _busy = true;
            _at = Time.unscaledTime;
            OnlineRunner.Run(Load());
        }

        private static IEnumerator Load()
        {
            JObject body = null;
            ApiError err = null;

            // The version string is URL-escaped and sent as the forgeVersion query value; the
            // callbacks only store the result, and the checks below run after the request
            // finishes.
            yield return PmfApi.Get<JObject>(
                "/news?forgeVersion=" + Uri.EscapeDataString("0.5.1"),
                delegate (JObject v) { body = v; },
                delegate (ApiError e) { err = e; });

            // Cleared before the error check so a failed request does not leave loading blocked.
            _busy = false;

            if (err != null)
            {
                Plugin.Trace("[Forge/News] Nachrichten nicht geladen: " + err);
                yield break;
            }

            var items = new List<NewsItem>();
            // A missing body or a missing or non-array "news" key gives an empty list, and the
            // empty list still replaces Items.
            JArray arr = body?["news"] as JArray;

            if (arr != null)
            {
                // Elements that are not JSON objects are skipped.
                foreach (var obj in arr.OfType<JObject>())
                {
                    items.Add(NewsItem.From(obj));
                }
            }

            Items = items;
            Loaded = true;
            Version++;

            Plugin.Log.LogInfo("[Forge/News] " + items.Count + " Nachricht(en) für Peak Workshop "
                + "0.5.1" + (items.Any(n => n.IsUpdate) ? " – Update verfügbar" : "") + ".");
        }

        // -----------------------------------------------------------
        // Moderation.
        // -----------------------------------------------------------

        internal static List<NewsItem> ModItems { get; private set; } = new List<NewsItem>();
        internal static bool ModLoaded { get; private set; }
        internal static bool ModBusy { get; private set; }

        /// <summary>
        /// Rejects the call when another moderator request is running or moderation is locked; both
        /// cases report the "not unlocked" text.
        /// </summary>
        internal static void ModRefresh(Action<bool, string, string> done = null)
        {
            if (ModBusy || !Moderation.Unlocked)
            {
                if (done != null) done(false, "Nicht entsperrt.", "Not unlocked.");
                return;
            }

            ModBusy = true;
            OnlineRunner.Run(ModRun("GET", "/mod/news", null, done, "geladen", "loaded"));
        }

        internal static void ModCreate(NewsItem n, Action<bool, string, string> done)
        {
            // A new item is always sent with active set to true.
            Start("POST", "/mod/news", Body(n, true), done, "Nachricht angelegt.", "Message created.");
        }

        internal static void ModUpdate(NewsItem n, Action<bool, string, string> done)
        {
            Start("PATCH", "/mod/news/" + n.Id, Body(n, false), done, "Nachricht gespeichert.", "Message saved.");
        }

        // Alten Beitrag einfach an- oder ausschalten statt löschen.
        internal static void ModSetActive(NewsItem n, bool active, Action<bool, string, string> done)
        {
            // Sends only the active flag, so the other fields are left out of the PATCH body.
            Start("PATCH", "/mod/news/" + n.Id, new Dictionary<string, object> { { "active", active } },
                done, active ? "Nachricht wieder sichtbar." : "Nachricht ausgeblendet.",
                active ? "Message visible again." : "Message hidden.");
        }

        internal static void ModDelete(NewsItem n, Action<bool, string, string> done)
        {
            Start("DELETE", "/mod/news/" + n.Id, null, done, "Nachricht gelöscht.", "Message deleted.");
        }

        // Leere englische Felder gehen als null raus.
        private static Dictionary<string, object> Body(NewsItem n, bool create)
        {
            // Whitespace-only English fields become null. Version is sent only for update items
            // and is trimmed, so Kind "motd" with Version "1.2" sends null.
            var o = new Dictionary<string, object>
            {
                { "titleDe", n.TitleDe ?? "" },
                { "titleEn", string.IsNullOrWhiteSpace(n.TitleEn) ? null : n.TitleEn },
                { "textDe", n.TextDe ?? "" },
                { "textEn", string.IsNullOrWhiteSpace(n.TextEn) ? null : n.TextEn },
                { "version", n.IsUpdate && !string.IsNullOrWhiteSpace(n.Version) ? n.Version.Trim() : null },
                { "url", string.IsNullOrWhiteSpace(n.Url) ? null : n.Url.Trim() },
                { "kind", n.Kind }
            };

            if (create) o["active"] = true;
            return o;
        }

        /// <summary>
        /// Checks busy and unlock state in that order, so a locked client with a request running
        /// gets the busy message.
        /// </summary>
        private static void Start(string method, string path, object body, Action<bool, string, string> done, string okDe, string okEn)
        {
            if (ModBusy)
            {
                if (done != null) done(false, "Es läuft schon eine Aktion.", "Another action is running.");
                return;
            }

            if (!Moderation.Unlocked)
            {
                if (done != null) done(false, "Nicht entsperrt.", "Not unlocked.");
                return;
            }

            ModBusy = true;
            OnlineRunner.Run(ModRun(method, path, body, done, okDe, okEn));
        }

        /// <summary>
        /// Runs one authenticated request. Errors are passed to Moderation for token handling and
        /// for the reason texts; GET replaces ModItems; other methods ignore the response body and
        /// reload afterwards.
        /// </summary>
        private static IEnumerator ModRun(string method, string path, object body, Action<bool, string, string> done, string okDe, string okEn)
        {
            JObject res = null;
            ApiError err = null;

            yield return PmfApi.Send<JObject>(method, path, body,
                delegate (JObject v) { res = v; }, delegate (ApiError e) { err = e; },
                true, Moderation.TokenHeaders());

            if (err != null)
            {
                // The flag is cleared before the callbacks so the caller can start another action
                // from inside done.
                ModBusy = false;
                Moderation.TokenRejected(err);

                string why, whyEn;
                Moderation.Describe(err, out why, out whyEn);

                Plugin.Log.LogWarning("[Forge/News] " + method + " " + path + " abgelehnt: " + err);
                if (done != null) done(false, why, whyEn);
                yield break;
            }

            if (method == "GET")
            {
                var list = new List<NewsItem>();
                JArray arr = res?["news"] as JArray;

                if (arr != null)
                {
                    foreach (var obj in arr.OfType<JObject>())
                    {
                        list.Add(NewsItem.From(obj));
                    }
                }

                ModItems = list;
                ModLoaded = true;
                ModBusy = false;
                // Shares the counter with the player feed, so a moderator list load also advances
                // Version.
                Version++;

                if (done != null) done(true, okDe, okEn);
                yield break;
            }

            Plugin.Log.LogInfo("[Forge/News] " + method + " " + path + ": " + okDe);

            // Nach einer Änderung wieder den echten Stand vom Server holen.
            ModBusy = false;
            // ModBusy must be false here because ModRefresh rejects calls while it is set; the
            // refresh then sets it again.
            ModRefresh(null);
            // Forced, so the ten-minute freshness limit is skipped, but it still does nothing
            // while a player load is running.
            Touch(true);

            if (done != null) done(true, okDe, okEn);
        }
    }
}
