/*
 * Holds the client's moderation state in static properties and fills it through coroutines that
 * call the server's /mod and /me endpoints. A status poll finds out whether the Steam account is a
 * moderator. Unlock trades the moderator password for a token that expires and is tied to the
 * current session, and that token is sent as a header by the status, report, content and action
 * requests. Each Touch method throttles its fetch with a busy flag and the age of the last
 * request. Any token rejection in a response calls Forget, which drops all moderator data, and
 * nearly every state change bumps Version. Preview mode swaps in sample data and refuses actions
 * until a forced fetch brings back real data, and Describe and DescribeMine flatten the state into
 * JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LorviNex.Online
{
    internal static class Moderation
    {
        /// <summary>
        /// Set to true by ApplyStatus and by a 404 from /mod/status, and never set back to false in
        /// this class, so it marks that a status answer has arrived at least once.
        /// </summary>
        internal static bool StatusLoaded { get; private set; } = false;
        /// <summary>
        /// Taken from the "moderator" flag of the status body. A 404 on /mod/status forces it to
        /// false, which hides the moderation surface.
        /// </summary>
        internal static bool Candidate { get; private set; } = false;
        internal static bool Enabled { get; private set; } = false;
        internal static string Level { get; private set; } = "";
        internal static string RequiredLevel { get; private set; } = "";
        /// <summary>
        /// Reports whether the account's level meets RequiredLevel. ApplyStatus uses it to decide
        /// whether the login log line names the missing level.
        /// </summary>
        internal static bool LevelOk { get; private set; } = false;
        /// <summary>
        /// A snapshot of the lock length, taken at LockedAt. Read LockRemainingSec for the live
        /// countdown, not this value.
        /// </summary>
        internal static int LockedForSec { get; private set; } = 0;   // bei 423 locked
        /// <summary>
        /// Time.unscaledTime at the moment LockedForSec was last written, either by a status answer
        /// or by a mod_locked error.
        /// </summary>
        internal static float LockedAt { get; private set; } = 0f;

        /// <summary>
        /// Freshness windows in unscaled seconds. A Touch call without force is skipped while the
        /// last request is younger than the window. After a failed request, RetrySec replaces the
        /// status, list and contents windows, while MineFreshSec has no error variant.
        /// </summary>
        internal const float StatusFreshSec = 300f;
        internal const float ListFreshSec = 60f;
        internal const float MineFreshSec = 120f;
        internal const float RetrySec = 30f;
        /// <summary>
        /// Starting at -9999 makes the first Touch call see an age far above every window, so it
        /// fetches at once. The same value is written back whenever a refetch must not wait.
        /// </summary>
        private static float _statusAt = -9999f;
        private static bool _statusBusy = false;
        internal static ApiError StatusError { get; private set; }
        /// <summary>
        /// A public counter bumped whenever state read by the UI changes, including busy flags and
        /// messages, so a different value means something may need redrawing.
        /// </summary>
        internal static int Version = 0;

        /// <summary>
        /// The moderator token, together with the PmfSession.Token value that was current at unlock
        /// and the expiry in Unix milliseconds. All three are cleared together by Forget.
        /// </summary>
        private static string _token = "";
        private static string _tokenSession = "";
        private static long _expiresAt = 0;
        internal static bool UnlockBusy { get; private set; } = false;
        internal static string UnlockDe { get; private set; } = "";
        internal static string UnlockEn { get; private set; } = "";
        internal static bool UnlockError { get; private set; } = false;

        /// <summary>
        /// All three conditions must hold. For example, a token obtained in session "A" stops
        /// counting as unlocked as soon as PmfSession.Token changes, even if _expiresAt still lies
        /// an hour ahead.
        /// </summary>
        internal static bool Unlocked =>
            _token.Length > 0 && _tokenSession == PmfSession.Token && NowMs() < _expiresAt;
        internal static string ActiveToken => Unlocked ? _token : "";
        /// <summary>
        /// DateTime.MinValue when no expiry is set, because FromMs maps 0 to it.
        /// </summary>
        internal static DateTime UnlockedUntil => FromMs(_expiresAt);

        internal static bool ShowAll { get; private set; } = false;
        /// <summary>
        /// Reports grouped per content id by ListRun, replaced as a whole on each load so readers
        /// never see a half-built list.
        /// </summary>
        internal static List<Group> Groups { get; private set; } = new List<Group>();
        internal static int OpenTotal { get; private set; } = 0;
        internal static int ReportTotal { get; private set; } = 0;
        internal static bool ListLoaded { get; private set; } = false;
        internal static bool ListBusy { get; private set; } = false;
        internal static ApiError ListError { get; private set; }
        private static float _listAt = -9999f;
        internal static string BusyId { get; private set; } = "";

        // ── Inhalte: Liste, Suche, Details ──
        // Eigene Dimension neben den Meldungen: auch Inhalte ohne jede Meldung sind
        // sichtbar – neu, Downloads, Demoversionen. Sortierung und Blättern macht
        // der Server; die Miniatur kommt direkt als Button-Grafik.
        internal static List<Item> Contents { get; private set; } = new List<Item>();
        /// <summary>
        /// The server's total for the current filters, used for paging. If the server sends no
        /// total, it falls back to the item count of this page.
        /// </summary>
        internal static int ContentsTotal { get; private set; } = 0;
        internal static bool ContentsLoaded { get; private set; } = false;
        internal static bool ContentsBusy { get; private set; } = false;
        internal static ApiError ContentsError { get; private set; }
        /// <summary>
        /// The page size, also used to compute the offset, so page 2 asks for offset 48.
        /// </summary>
        internal const int ContentsPerPage = 24;
        // Filter und Sortierung, wie der Server sie kennt – leere Werte = aus.
        internal static string ContentsQuery { get; private set; } = "";
        internal static string ContentsType { get; private set; } = "";
        internal static string ContentsVis { get; private set; } = "";
        internal static string ContentsStatus { get; private set; } = "";
        internal static bool ContentsReported { get; private set; } = false;
        internal static int ContentsPage { get; private set; } = 0;
        internal static bool ContentsOnlyModPrivate => ContentsVis == "mod_private";
        /// <summary>
        /// The search text is left out of the count on purpose of the code: only type, visibility,
        /// status, owner and the reported flag make this true.
        /// </summary>
        internal static bool ContentsFiltered =>
            ContentsType.Length + ContentsVis.Length + ContentsStatus.Length + ContentsOwner.Length > 0
            || ContentsReported;
        /// <summary>
        /// Ceiling division with a floor of one page. A total of 50 gives (50+23)/24 = 3 pages, and
        /// a total of 0 gives 23/24 = 0, which is raised to 1.
        /// </summary>
        internal static int ContentsPages =>
            Math.Max(1, (ContentsTotal + ContentsPerPage - 1) / ContentsPerPage);
        // Grundmenge je Dimension: jede zeigt ihre Werte unter Berücksichtigung der
        // übrigen Filter – so führt jede Wahl zu Ergebnissen.
        internal static readonly Dictionary<string, int> FacetType = new Dictionary<string, int>();
        internal static readonly Dictionary<string, int> FacetVis = new Dictionary<string, int>();
        internal static readonly Dictionary<string, int> FacetStatus = new Dictionary<string, int>();
        /// <summary>
        /// The facet count for the reported filter, taken from the same response as the other
        /// facets.
        /// </summary>
        internal static int FacetReported { get; private set; } = 0;
        internal static List<OwnerCount> Owners { get; private set; } = new List<OwnerCount>();
        internal static string ContentsSort { get; private set; } = "updated";
        internal static string ContentsOwner { get; private set; } = "";
        internal static string ContentsOwnerName { get; private set; } = "";
        /// <summary>
        /// Read from quotaPerAuthorBytes. A missing value also yields 0.
        /// </summary>
        internal static long QuotaBytes { get; private set; } = 0;   // 0 = kein Limit
        private static float _contentsAt = -9999f;
        /// <summary>
        /// The request path of the fetch that was started last. ContentsRun drops any response
        /// whose path differs, and TouchContents compares against it to notice filter changes.
        /// </summary>
        private static string _contentsKey = "";

        // ── Was ich gemeldet habe (Einsicht, kein Urteil) ──
        private static readonly Dictionary<string, Own> Mine =
            new Dictionary<string, Own>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Mine holds the account's own reported contents keyed "kind:id", compared ignoring case.
        /// MineLoaded turns true after the first successful /me/reports answer or a preview.
        /// </summary>
        internal static bool MineLoaded { get; private set; } = false;
        internal static int MineOpen { get; private set; } = 0;
        private static float _mineAt = -9999f;
        private static bool _mineBusy = false;

        /// <summary>
        /// Every Touch and action entry point checks this first, so nothing is queued while online
        /// features are off or no runner exists.
        /// </summary>
        private static bool Ready =>
            OnlineConfig.IsEnabled && OnlineRunner.Instance != null;

        /// <summary>
        /// Force skips only the age check, never the busy flag. For example, 40 s after a failed
        /// status request the poll runs again because RetrySec is 30, while after a success it
        /// waits the full 300 s.
        /// </summary>
        internal static void TouchStatus(bool force = false)
        {
            if (!Ready || _statusBusy) return;
            float age = Time.unscaledTime - _statusAt;
            if (!force && age < (StatusError != null ? RetrySec : StatusFreshSec)) return;
            _statusBusy = true;
            // The clock starts when the request starts, not when it ends, so a slow answer does
            // not stretch the window.
            _statusAt = Time.unscaledTime;
            OnlineRunner.Run(StatusRun());
        }

        /// <summary>
        /// The request carries TokenHeaders, so an existing token travels along and the server can
        /// report whether it still knows the unlock.
        /// </summary>
        private static IEnumerator StatusRun()
        {
            JObject body = null; ApiError e = null;
            yield return PmfApi.Get<JObject>("/mod/status", v => body = v, x => e = x,
                true, TokenHeaders());
            // Cleared before the result is inspected so that any later TouchStatus, including the
            // one from TokenRejected, can start a new request.
            _statusBusy = false;
            if (e != null)
            {
                // StatusLoaded bleibt unverändert, damit die Fläche beim ersten
                // Laden nicht bis zum Wiederholen still auf „Prüfe …" steht.
                // Kein /mod/* mehr? Dann blendet sich die Fläche aus.
                StatusError = e;
                // A 404 means the server has no moderation endpoint. Treating it as a loaded,
                // non-moderator state with no error hides the surface instead of retrying every 30
                // s.
                if (e.Status == 404) { Candidate = false; StatusLoaded = true; StatusError = null; }
                Version++;
                Plugin.Trace("[Forge/Mod] Status: " + e);
                yield break;
            }
            // A successful answer clears any earlier error, so the next poll uses the 300 s window
            // again.
            StatusError = null;
            ApplyStatus(body);
        }

        /// <summary>
        /// A null body turns every flag false and every string empty, because the null-conditional
        /// reads fall through to the defaults.
        /// </summary>
        private static void ApplyStatus(JObject body)
        {
            // Remembered so the info line below is written only on the change from non-moderator
            // to moderator, once per session.
            bool wasCandidate = Candidate;
            Candidate = body?.Value<bool?>("moderator") == true;
            Enabled = body?.Value<bool?>("enabled") == true;
            LevelOk = body?.Value<bool?>("levelOk") == true;
            Level = body?.Value<string>("level") ?? "";
            RequiredLevel = body?.Value<string>("requiredLevel") ?? "";
            // LockedAt is reset with every status answer, so LockRemainingSec counts down from the
            // server's latest figure rather than the old one.
            LockedForSec = body?.Value<int?>("lockedForSec") ?? 0;
            LockedAt = Time.unscaledTime;
            // Der Server kennt bei einem Neustart keine Freischaltungen mehr.
            if (body?.Value<bool?>("unlocked") == false && _token.Length > 0)
                Forget("Server kennt die Freischaltung nicht mehr");
            // Set after a possible Forget so that the state is complete before Version announces
            // it.
            StatusLoaded = true;
            Version++;
            // Unscheinbar wie der Rest: ein Eintrag je Sitzung, der Chat bleibt
            // rein.
            if (Candidate && !wasCandidate)
                Plugin.Log.LogInfo($"[Forge/Mod] Diese SteamID ist Moderator " +
                    $"(Server: {(Enabled ? "eingerichtet" : "ohne Passwort – aus")}, " +
                    $"Stufe {Level}{(LevelOk ? "" : ", braucht " + RequiredLevel)}).");
        }

        /// <summary>
        /// Whole seconds of the snapshot minus the elapsed seconds, truncated. For example,
        /// LockedForSec 600 with 125.7 s elapsed gives 600 − 125 = 475, and the result never drops
        /// below 0.
        /// </summary>
        internal static int LockRemainingSec =>
            Math.Max(0, LockedForSec - (int)(Time.unscaledTime - LockedAt));

        /// <summary>
        /// The guards run in order: offline, then busy, then empty password. Only the busy case
        /// returns without calling done, so a second click leaves the first request's callback as
        /// the only one.
        /// </summary>
        internal static void Unlock(string password, Action<bool, string, string> done)
        {
            if (!Ready)
            { done?.Invoke(false, "Online ist aus.", "Online is off."); return; }
            if (UnlockBusy) return;   // doppelter Klick erzeugt keinen zweiten Zählerstand
            if (string.IsNullOrEmpty(password))
            { done?.Invoke(false, "Bitte das Moderatoren-Passwort eingeben.",
                "Please enter the moderator password."); return; }
            // Set before the coroutine starts, so a click in the same frame already hits the busy
            // guard.
            UnlockBusy = true;
            Version++;
            OnlineRunner.Run(UnlockRun(password, done));
        }

        /// <summary>
        /// The password is posted with no token header, because there is no token yet at this
        /// point.
        /// </summary>
        private static IEnumerator UnlockRun(string password,
            Action<bool, string, string> done)
        {
            JObject body = null; ApiError e = null;
            // Am Fehler selbst hängt der Restbestand (423) – nichts wird geraten.
            yield return PmfApi.Send<JObject>("POST", "/mod/unlock",
                new { moderatorPassword = password }, v => body = v, x => e = x, true, null);
            UnlockBusy = false;
            if (e != null)
            {
                // A wrong password leaves the HTTP status out of the warning below. Every other
                // code has it appended.
                bool wrongPassword = e.Code == "mod_password_invalid";
                string de, en;
                if (wrongPassword)
                {
                    // AttemptsLeft returns -1 when the error carries no count, which selects the
                    // short message without a number.
                    int left = AttemptsLeft(e);
                    (de, en) = left >= 0
                        ? ($"Falsches Passwort – noch {left} Versuch(e), danach 30 Minuten Sperre.",
                            $"Wrong password – {left} attempt(s) left, then a 30-minute lock.")
                        : ("Falsches Passwort.", "Wrong password.");
                }
                else if (e.Code == "mod_locked")
                {
                    // Math.Max keeps the lock at one second or more even when RetryAfterSec is
                    // zero or negative. That way LockRemainingSec shows a lock right after a
                    // mod_locked answer.
                    LockedForSec = Math.Max(1, e.RetryAfterSec);
                    LockedAt = Time.unscaledTime;
                    (de, en) = ($"Zu viele Fehlversuche – gesperrt für {Minutes(LockedForSec)}.",
                        $"Too many failed attempts – locked for {Minutes(LockedForSec)}.");
                }
                else if (e.Code == "rate_limited")
                    (de, en) = ($"Zu viele Versuche – bitte {Minutes(Math.Max(1, e.RetryAfterSec))} warten.",
                        $"Too many attempts – please wait {Minutes(Math.Max(1, e.RetryAfterSec))}.");
                else Describe(e, out de, out en);
                // Stored as an error message before done runs, so the state read by the card
                // matches what the callback reports.
                SetUnlockMsg(de, en, true);
                Plugin.Log.LogWarning($"[Forge/Mod] Entsperren abgelehnt: {e.Code}" +
                    $"{(wrongPassword ? "" : $" ({e.Status})")}.");
                // The callback runs before the forced status poll, so it sees the local lock
                // values and not the server's refreshed ones.
                done?.Invoke(false, de, en);
                TouchStatus(true);   // Restbestand und ggf. neue Sperre mitlesen
                yield break;
            }
            var token = body?.Value<string>("modToken") ?? "";
            // A success without a token is turned into a local bad_response error, so the caller
            // gets the usual error text and nothing is stored.
            if (token.Length == 0)
            { Describe(ApiError.Local("bad_response", ""), out var de0, out var en0);
              SetUnlockMsg(de0, en0, true); done?.Invoke(false, de0, en0); yield break; }
            _token = token;
            // Binds the token to the session that was current at unlock. A later session change
            // makes Unlocked false without any request.
            _tokenSession = PmfSession.Token;
            // Without an expiresAt from the server, the token is kept for one hour from now
            // (3,600,000 ms).
            _expiresAt = body.Value<long?>("expiresAt") ?? (NowMs() + 3600000);
            // A successful unlock ends any lock countdown at once.
            LockedForSec = 0;
            SetUnlockMsg("", "", false);
            Plugin.Log.LogInfo($"[Forge/Mod] Moderation entsperrt bis {UnlockedUntil:HH:mm}.");
            // Und gleich laden: die Kandidatenkarte wartet seit dem Start
            // zugeklappt, und die Hauptdaten hängen am Öffnen des Panels
            // (bis zur 60-s-Sperre). Klappt sie auf, steht die Liste schon da –
            // oder ihr Fehler, der sich dort mit „Erneut versuchen" lösen lässt.
            _listAt = -9999f;
            // _listAt was reset just above, and force is passed as well. Together they bypass the
            // freshness check and the preview guard, so the report list loads right after the
            // unlock.
            TouchList(true);
            done?.Invoke(true, "Moderation entsperrt.", "Moderation unlocked.");
        }

        /// <summary>
        /// -1 stands for an unknown count, whether the error is null or carries no number.
        /// </summary>
        private static int AttemptsLeft(ApiError e) => e?.AttemptsLeft ?? -1;

        // Eigene Aktion: beim Server mit dem Token abmelden (nur Sitzungszustand,
        // keine Daten geändert), den lokalen Token verwerfen.
        internal static void Lock()
        {
            // Without a token there is nothing to sign off, so no request is sent.
            if (_token.Length == 0) return;
            // The header has to be read before Forget empties _token. Otherwise the lock request
            // would go out without the token it is meant to end.
            var token = TokenHeaders();
            Forget("gesperrt");
            // The request is fire-and-forget: success is ignored and failure is only traced,
            // because the local state is already cleared.
            if (Ready) OnlineRunner.Run(PmfApi.Send<JObject>("POST", "/mod/lock", new { },
                _ => { }, x => Plugin.Trace("[Forge/Mod] lock: " + x), true, token));
        }

        /// <summary>
        /// Drops the token and everything fetched with it: report groups, contents, facets and
        /// owners. Filters, the page, the error fields and the own-reports map are kept.
        /// </summary>
        private static void Forget(string why)
        {
            if (_token.Length > 0) Plugin.Log.LogInfo($"[Forge/Mod] Freischaltung verworfen ({why}).");
            _token = "";
            _tokenSession = "";
            _expiresAt = 0;
            Groups = new List<Group>();
            ListLoaded = false;
            OpenTotal = 0;
            ReportTotal = 0;
            Contents = new List<Item>();
            ContentsLoaded = false;
            ContentsTotal = 0;
            // Emptying the key makes the next TouchContents see a changed path and fetch again
            // after the unlock.
            _contentsKey = "";
            FacetType.Clear(); FacetVis.Clear(); FacetStatus.Clear(); FacetReported = 0;
            Owners = new List<OwnerCount>();
            Version++;
        }

        /// <summary>
        /// Null texts become empty strings, so readers of UnlockDe and UnlockEn never get null.
        /// </summary>
        private static void SetUnlockMsg(string de, string en, bool error)
        {
            (UnlockDe, UnlockEn, UnlockError) = (de ?? "", en ?? "", error);
            Version++;
        }

        /// <summary>
        /// Built from _token even when Unlocked is false, so an expired or old-session token is
        /// still sent and the server decides. With no token at all it returns null, which means no
        /// extra headers.
        /// </summary>
        internal static IDictionary<string, string> TokenHeaders() =>
            _token.Length > 0 ? new Dictionary<string, string> { ["X-Mod-Token"] = _token }
                              : null;

        // Token vom Server abgelehnt: lokal abmelden und den Grund anzeigen.
        internal static bool TokenRejected(ApiError e)
        {
            // Only these four codes count as a lost unlock. Any other error returns false, and the
            // caller keeps it as its own list or contents error.
            if (e != null && (e.Code == "mod_token_invalid" || e.Code == "mod_token_required"
                || e.Code == "not_moderator" || e.Code == "mod_ticket_required"))
            {
                Forget("Server: " + e.Code);
                SetUnlockMsg("Die Freischaltung ist abgelaufen – bitte erneut entsperren.",
                    "The unlock has expired – please unlock again.", true);
                // A forced status poll follows, so that the moderator and level flags also reflect
                // the server after the token loss.
                TouchStatus(true);   // Server und Fläche auf dasselbe Wissen bringen
                return true;
            }
            return false;
        }

        // ── Liste ──

        internal static void SetShowAll(bool all)
        {
            // An unchanged value does nothing, so the list stays fresh.
            if (ShowAll == all) return;
            ShowAll = all;
            // Only marks the list as stale. The fetch with the new filter happens on the next
            // TouchList call.
            _listAt = -9999f;
            Version++;
        }

        /// <summary>
        /// Order of checks: online and unlocked, then busy and preview, then age. Force skips the
        /// preview guard and the age check, but never the busy flag.
        /// </summary>
        internal static void TouchList(bool force = false)
        {
            if (!Ready || !Unlocked) return;
            if (_tokenSession != PmfSession.Token)
            { Forget("neue Server-Sitzung"); return; }
            // Die Vorschau verdrängt die echte Liste nicht: die Panel-Öffnung ruft
            // ohne force – ohne diese Sperre spielte sie sich in der Vorschau als
            // feste Serverdaten mit „Entsperrt" ab.
            if (ListBusy || (Preview && !force)) return;
            // Reaching this point without returning means either no preview was active or force
            // was set, and a forced call ends the preview here.
            Preview = false;
            float age = Time.unscaledTime - _listAt;
            if (!force && age < (ListError != null ? RetrySec : ListFreshSec)) return;
            ListBusy = true;
            _listAt = Time.unscaledTime;
            Version++;
            // ShowAll is passed by value, so a toggle during the request does not change which
            // query this response answers.
            OnlineRunner.Run(ListRun(ShowAll));
        }

        /// <summary>
        /// Fetches up to 500 reports in one flat array. With all=1 added, resolved ones come back
        /// as well.
        /// </summary>
        private static IEnumerator ListRun(bool all)
        {
            JObject body = null; ApiError e = null;
            yield return PmfApi.Get<JObject>(
                "/mod/reports?limit=500" + (all ? "&all=1" : ""),
                v => body = v, x => e = x, true, TokenHeaders());
            // Cleared before the checks below, so an answer that gets discarded still frees the
            // list for the next Touch.
            ListBusy = false;
            // Während des Ladens geschlossen oder gesperrt: nichts zeigen, was nicht zur
            // Anzeige gehört.
            if (!Unlocked || Preview) { Version++; yield break; }
            if (e != null)
            {
                // A token rejection has already cleared everything, so only other errors are kept
                // and trigger the 30 s retry window.
                if (!TokenRejected(e))
                {
                    ListError = e;
                    Plugin.Log.LogWarning($"[Forge/Mod] Meldungen laden: {e}");
                }
                Version++; yield break;
            }
            // The reports arrive flat. Grouping them by contentId, ignoring case, builds one Group
            // per content, and the first report of an id supplies the content's fields.
            ListError = null;
            var byId = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);
            foreach (var token in body?["reports"] as JArray ?? new JArray())
            {
                // Entries that are not objects are skipped silently. A report without contentId
                // lands in a group with an empty id.
                if (token is not JObject o) continue;
                var id = o.Value<string>("contentId") ?? "";
                if (!byId.TryGetValue(id, out var g))
                {
                    g = new Group
                    {
                        Id = id,
                        Kind = OnlineCatalog.Norm(o.Value<string>("type") ?? "map"),
                        Title = o.Value<string>("title") ?? "",
                        Status = o.Value<string>("status") ?? "",
                        Visibility = o.Value<string>("visibility") ?? "",
                        Owner = o.Value<string>("owner") ?? "",
                        OwnerName = o.Value<string>("ownerName") ?? "",
                    };
                    // Die Vormerkung gehört zum Inhalt, nicht zu den Fragen –
                    // sie steht einmal je Gruppe, nicht je Meldung.
                    if (o["modPrivate"] is JObject mp)
                    {
                        g.ModPrivateAt = mp.Value<long?>("at") ?? 0;
                        g.ModPrivateReason = mp.Value<string>("reason") ?? "";
                        g.ModPrivateBy = mp.Value<string>("by") ?? "";
                    }
                    byId[id] = g;
                }
                // Every report adds to Total, and only unresolved ones add to Open, so Open is
                // never larger than Total.
                var r = ParseReport(o);
                r.ContentId = id;
                g.Reports.Add(r);
                g.Total++;
                if (!r.Resolved) g.Open++;
                // LastAt keeps the newest report time, which breaks ties in the sort below. For
                // example, groups with (open 2, last 100), (open 2, last 200) and (open 0, last
                // 500) end up ordered as the 200 one, then the 100 one, then the 500 one.
                if (r.CreatedAt > g.LastAt) g.LastAt = r.CreatedAt;
            }
            // Die brennendsten Inhalte zuerst: offene Meldungen, sonst der letzte.
            Groups = byId.Values.OrderByDescending(g => g.Open).ThenByDescending(g => g.LastAt).ToList();
            // Server totals win. The sums over the groups are only a fallback and count no more
            // than the 500 reports fetched.
            OpenTotal = body?.Value<int?>("open") ?? Groups.Sum(g => g.Open);
            ReportTotal = body?.Value<int?>("total") ?? Groups.Sum(g => g.Total);
            ListLoaded = true;
            Version++;
            Plugin.Trace($"[Forge/Mod] {ReportTotal} Meldung(en) zu {Groups.Count} Inhalt(en), offen {OpenTotal}.");
        }

        /// <summary>
        /// Missing fields fall back to 0, an empty string or false. ContentId is not read here, so
        /// callers set it themselves.
        /// </summary>
        private static Report ParseReport(JObject o) => new Report
        {
            Id = o.Value<long?>("id") ?? 0,
            Reason = o.Value<string>("reason") ?? "",
            Text = o.Value<string>("text") ?? "",
            CreatedAt = o.Value<long?>("createdAt") ?? 0,
            Resolved = o.Value<bool?>("resolved") == true,
            Reporter = o.Value<string>("reporter") ?? "",
            ReporterName = o.Value<string>("reporterName") ?? "",
            ReporterTrusted = o.Value<bool?>("reporterTrusted") == true,
        };

        // ── Aktionen ──

        internal static void Act(
            string contentId, string action, string reason, Action<bool, string, string> done)
        {
            // Guards run in order: not unlocked, preview, busy. Each one answers through done, so
            // the caller always gets a message.
            if (!Ready || !Unlocked)
            { done?.Invoke(false, "Nicht entsperrt.", "Not unlocked."); return; }
            if (Preview)
            { done?.Invoke(false, "Vorschau – Beispieldaten lassen sich nicht bearbeiten. "
                + "„Aktualisieren“ lädt die echte Liste.", "Preview – sample data can’t be changed. "
                + "“Refresh” loads the real list."); return; }
            // Only one content action may run at a time. BusyId also tells the card which entry
            // shows a spinner.
            if (BusyId.Length > 0)
            { done?.Invoke(false, "Es läuft schon eine Aktion.", "Another action is running."); return; }
            // A null id becomes an empty string here. Note that a non-empty BusyId is the only
            // thing that blocks a second action.
            BusyId = contentId ?? "";
            Version++;
            OnlineRunner.Run(ActRun(contentId, action, reason, done));
        }

        /// <summary>
        /// The content id is URL-escaped, while action is put into the path as given. An empty
        /// reason is sent as null.
        /// </summary>
        private static IEnumerator ActRun(
            string contentId, string action, string reason, Action<bool, string, string> done)
        {
            JObject body = null; ApiError e = null;
            yield return PmfApi.Send<JObject>("POST",
                $"/mod/contents/{Uri.EscapeDataString(contentId)}/{action}",
                new { reason = string.IsNullOrEmpty(reason) ? null : reason },
                v => body = v, x => e = x, true, TokenHeaders());
            // Cleared before the result is handled, so a second action can start while the
            // callback is still running.
            BusyId = "";
            Version++;
            if (e != null)
            {
                // The return value is ignored. Even after a token rejection the caller gets its
                // message from Describe, which maps the token codes to the expiry text.
                TokenRejected(e);
                Describe(e, out var de, out var en);
                Plugin.Log.LogWarning($"[Forge/Mod] {action} für '{contentId}' abgelehnt: {e}");
                done?.Invoke(false, de, en);
                yield break;
            }
            // A missing status or reportsResolved becomes an empty string or 0, so the messages
            // below still form a sentence.
            var newStatus = body?.Value<string>("status") ?? "";
            var resolved = body?.Value<int?>("reportsResolved") ?? 0;
            // Die Karte und die Kandidatenkarte sofort auf den neuen Stand ziehen.
            PatchItem(contentId, action, body, resolved);
            // Both lists are refetched with force, so the server's view replaces the local patch
            // soon after.
            TouchList(true);
            TouchContents(true);
            // Content visibility or status has changed, so the public catalogue is marked stale as
            // well.
            OnlineCatalog.Invalidate();   // Jeder Eintrag kommt neu vom Server.

            // Visibility actions get their own log line and texts. Every other action reports a
            // status change through StatusDe and StatusEn.
            if (action == "private" || action == "public")
            {
                var vis = body?.Value<string>("visibility") ?? "";
                Plugin.Log.LogInfo($"[Forge/Mod] {action} '{contentId}': Sichtbarkeit "
                    + $"{body?.Value<string>("previousVisibility")} → {vis}, {resolved} Meldung(en) erledigt.");
                // Kurz und ehrlich: sofort privat, aber zurück nach öffentlich geht
                // nur mit einer neuen Revision – das ist die entscheidende Grenze.
                if (action == "private")
                    done?.Invoke(true,
                        $"Erledigt: „{contentId}“ ist jetzt privat – wieder öffentlich erst mit "
                        + $"einer neuen Revision des Erstellers ({resolved} Meldung(en) erledigt).",
                        $"Done: “{contentId}” is now private – public again only with a new revision "
                        + $"from the creator ({resolved} report(s) resolved).");
                else
                    done?.Invoke(true,
                        $"Erledigt: „{contentId}“ ist wieder öffentlich.",
                        $"Done: “{contentId}” is public again.");
                yield break;
            }

            // previous is logged raw, while the new status is passed through the translation only
            // in the messages.
            Plugin.Log.LogInfo($"[Forge/Mod] {action} '{contentId}': "
                + $"{body?.Value<string>("previous")} → {newStatus}, {resolved} Meldung(en) erledigt.");
            done?.Invoke(true,
                $"Erledigt: „{contentId}“ ist jetzt {StatusDe(newStatus)} ({resolved} Meldung(en) erledigt).",
                $"Done: “{contentId}” is now {StatusEn(newStatus)} ({resolved} report(s) resolved).");
        }

        /// <summary>
        /// Patches the already loaded content entries, matched by id ignoring case, so the card
        /// shows the result before the refetch arrives. Only non-empty server values overwrite
        /// status and visibility.
        /// </summary>
        private static void PatchItem(string contentId, string action, JObject body, int resolved)
        {
            foreach (var c in Contents)
            {
                if (!string.Equals(c.Id, contentId, StringComparison.OrdinalIgnoreCase)) continue;
                var status = body?.Value<string>("status");
                if (!string.IsNullOrEmpty(status)) c.Status = status;
                var vis = body?.Value<string>("visibility");
                if (!string.IsNullOrEmpty(vis)) c.Visibility = vis;
                if (action == "private" && body?["modPrivate"] is JObject mp)
                {
                    // Falls back to the current time so that ModPrivate turns true even if the
                    // server omits "at".
                    c.ModPrivateAt = mp.Value<long?>("at") ?? NowMs();
                    c.ModPrivateReason = mp.Value<string>("reason") ?? "";
                    c.ModPrivateBy = mp.Value<string>("by") ?? "";
                }
                else if (action == "public")
                {
                    // Making content public again removes the moderation mark completely.
                    c.ModPrivateAt = 0;
                    c.ModPrivateReason = "";
                    c.ModPrivateBy = "";
                }
                // Resolved reports are subtracted from the count, with a floor of 0. For example,
                // OpenReports 3 and 5 resolved gives 0. A public action leaves the count as it is.
                if (action != "public") c.OpenReports = Math.Max(0, c.OpenReports - resolved);
            }
            // Bumped even if no entry matched, because the caller's state changed in any case.
            Version++;
        }

        // Eine einzelne Meldung abarbeiten (ohne den Inhalt zu verändern).
        internal static void ResolveReport(long reportId, Action<bool, string, string> done)
        {
            // Unlike Act there is no busy guard, so several resolves may run side by side.
            if (!Ready || !Unlocked)
            { done?.Invoke(false, "Nicht entsperrt.", "Not unlocked."); return; }
            // Preview reports carry ids of 0 or below, so this guard also refuses ids that can
            // only come from sample data.
            if (Preview || reportId <= 0)
            { done?.Invoke(false, "Vorschau – Beispieldaten lassen sich nicht bearbeiten.",
                "Preview – sample data can’t be changed."); return; }
            OnlineRunner.Run(ResolveRun(reportId, done));
        }

        private static IEnumerator ResolveRun(long reportId,
            Action<bool, string, string> done)
        {
            JObject body = null; ApiError e = null;
            yield return PmfApi.Send<JObject>("POST",
                "/mod/reports/" + reportId.ToString(CultureInfo.InvariantCulture) + "/resolve", new { },
                v => body = v, x => e = x, true, TokenHeaders());
            if (e != null)
            {
                TokenRejected(e);
                Describe(e, out var de, out var en); done?.Invoke(false, de, en); yield break;
            }
            // On success the list is refetched with force, so the resolved report and the Open
            // counters come from the server.
            TouchList(true);
            done?.Invoke(true, "Meldung erledigt.", "Report resolved.");
        }

        // ── Inhalte: Filter, Sortierung, Blättern ──

        internal static void SetContentsQuery(string q)
        {
            // Trimmed and cut to 64 characters. Because of this, a change only in surrounding
            // spaces does not count as a new query.
            q = (q ?? "").Trim();
            if (q.Length > 64) q = q.Substring(0, 64);
            if (q == ContentsQuery) return;
            ContentsQuery = q;
            // Resets the page by itself instead of calling FilterChanged, with the same effect.
            ContentsPage = 0;
            Version++;
        }

        /// <summary>
        /// Switching the checkbox off clears any visibility filter, including public or private.
        /// </summary>
        internal static void SetContentsOnlyModPrivate(bool on) =>
            SetContentsVis(on ? "mod_private" : "");

        // Nur Werte, die der Server kennt – unbekannte gäbe die Suche sonst still
        // ohne Filter zurück.
        private static string Pick(string v, params string[] allowed) =>
            v != null && Array.IndexOf(allowed, v) >= 0 ? v : "";

        /// <summary>
        /// The type is normalised first, then checked against the whitelist. Any unknown value
        /// turns the filter off instead of being sent.
        /// </summary>
        internal static void SetContentsType(string t)
        { ContentsType = Pick(string.IsNullOrEmpty(t) ? "" : OnlineCatalog.Norm(t),
            "map", "asset", "item", "npc"); FilterChanged(); }
        internal static void SetContentsVis(string v)
        { ContentsVis = Pick(v, "public", "private", "mod_private"); FilterChanged(); }
        internal static void SetContentsStatus(string v)
        { ContentsStatus = Pick(v, "active", "hidden", "removed", "pending_review"); FilterChanged(); }
        internal static void SetContentsReported(bool on) { ContentsReported = on; FilterChanged(); }
        /// <summary>
        /// An unknown sort key falls back to "updated" rather than empty, so the path always
        /// carries a sort.
        /// </summary>
        internal static void SetContentsSort(string v)
        { var s = Pick(v, "updated", "created", "downloads", "reports", "title", "size", "stored");
          ContentsSort = s.Length > 0 ? s : "updated"; FilterChanged(); }
        /// <summary>
        /// Only an id of exactly 17 characters that char.IsDigit accepts passes. Anything else
        /// clears the owner filter together with its name, and the name is kept only alongside a
        /// valid id.
        /// </summary>
        internal static void SetContentsOwner(string steamId, string name)
        {
            steamId = (steamId ?? "").Trim();
            if (steamId.Length != 17 || !steamId.All(char.IsDigit)) steamId = "";
            ContentsOwner = steamId;
            ContentsOwnerName = steamId.Length > 0 ? (name ?? "") : "";
            FilterChanged();
        }

        /// <summary>
        /// Clamped to the known pages. With 3 pages, a request for 7 becomes 2 and a request for -1
        /// becomes 0.
        /// </summary>
        internal static void SetContentsPage(int page)
        {
            page = Math.Max(0, Math.Min(page, ContentsPages - 1));
            if (page == ContentsPage) return;
            ContentsPage = page;
            Version++;
        }

        /// <summary>
        /// Search text and sort are kept. Only the filter dimensions are reset.
        /// </summary>
        internal static void ClearContentsFilters()
        {
            ContentsType = ""; ContentsVis = ""; ContentsStatus = "";
            ContentsReported = false; ContentsOwner = ""; ContentsOwnerName = "";
            FilterChanged();
        }

        // Eine neue Wahl springt auf die erste Seite.
        private static void FilterChanged()
        {
            // Only state changes here. The fetch happens when TouchContents next sees the changed
            // path.
            ContentsPage = 0;
            Version++;
        }

        /// <summary>
        /// Uses the path as the cache key. For example, after a keystroke 0.2 s after the last
        /// request nothing is sent, and a later call 0.45 s or more after it fetches. An unchanged
        /// key waits 60 s, or 30 s after an error, and force skips both checks.
        /// </summary>
        internal static void TouchContents(bool force = false)
        {
            if (!Ready || !Unlocked || ContentsBusy) return;
            // Die Anfrage steckt im Schlüssel: ein geänderter Schlüssel holt frische
            // Ergebnisse – aber nach kurzer Pause, damit nicht bei jeder Taste eine
            // Anfrage rausgeht.
            var key = ContentsPath();
            float age = Time.unscaledTime - _contentsAt;
            bool changed = key != _contentsKey;
            // The freshness check for an unchanged key, with RetrySec taking over after a failed
            // request.
            if (!force && !changed && age < (ContentsError != null ? RetrySec : ListFreshSec)) return;
            // The short pause for a changed key. A change is only fetched by a later call once
            // enough time has passed since the previous request.
            if (!force && changed && age < 0.45f) return;
            ContentsBusy = true;
            _contentsAt = Time.unscaledTime;
            // Stored at the start of the request, so a response for an older path can be
            // recognised and dropped.
            _contentsKey = key;
            Version++;
            OnlineRunner.Run(ContentsRun(key));
        }

        /// <summary>
        /// Parameters are always added in the same order, so equal state gives an equal key. For
        /// example, page 2, sort downloads and type map give
        /// "/mod/contents?limit=24&amp;offset=48&amp;sort=downloads&amp;type=map".
        /// </summary>
        private static string ContentsPath()
        {
            var p = new System.Text.StringBuilder(
                $"/mod/contents?limit={ContentsPerPage}&offset={ContentsPage * ContentsPerPage}" +
                $"&sort={ContentsSort}");
            // Only the free text is escaped. The other values come from whitelists or from the
            // digit-checked owner id.
            if (ContentsQuery.Length > 0)
                p.Append("&q=").Append(Uri.EscapeDataString(ContentsQuery));
            if (ContentsType.Length > 0) p.Append("&type=").Append(ContentsType);
            if (ContentsVis.Length > 0) p.Append("&vis=").Append(ContentsVis);
            if (ContentsStatus.Length > 0) p.Append("&status=").Append(ContentsStatus);
            if (ContentsReported) p.Append("&reported=1");
            if (ContentsOwner.Length > 0) p.Append("&owner=").Append(ContentsOwner);
            return p.ToString();
        }

        private static IEnumerator ContentsRun(string path)
        {
            JObject body = null; ApiError e = null;
            string key = path;
            yield return PmfApi.Get<JObject>(path, v => body = v, x => e = x,
                true, TokenHeaders());
            // Busy is cleared and Version bumped before the staleness check, so even a dropped
            // answer frees the next request.
            ContentsBusy = false;
            Version++;
            // A lock during the request, or a newer path started meanwhile, drops the answer, so
            // an older search never overwrites a newer one.
            if (!Unlocked || key != _contentsKey) yield break;   // überholt
            if (e != null)
            {
                // Only errors that are not token rejections are kept, and they switch
                // TouchContents to the 30 s retry window.
                if (!TokenRejected(e))
                {
                    ContentsError = e;
                    Plugin.Log.LogWarning($"[Forge/Mod] Inhalte laden: {e}");
                }
                yield break;
            }
            ContentsError = null;
            var list = new List<Item>();
            // Each item starts from defaults. Size and the byte counts use -1 when missing, so 0
            // stays a real value.
            foreach (var t in body?["items"] as JArray ?? new JArray())
            {
                if (t is not JObject o) continue;
                var c = new Item
                {
                    Id = o.Value<string>("id") ?? "",
                    Kind = OnlineCatalog.Norm(o.Value<string>("type") ?? "map"),
                    Title = o.Value<string>("title") ?? "",
                    Status = o.Value<string>("status") ?? "",
                    Visibility = o.Value<string>("visibility") ?? "",
                    Owner = o.Value<string>("owner") ?? "",
                    OwnerName = o.Value<string>("ownerName") ?? "",
                    Rev = o.Value<int?>("rev") ?? 0,
                    OpenReports = o.Value<int?>("openReports") ?? 0,
                    Downloads = o.Value<int?>("downloads") ?? 0,
                    UpdatedAt = o.Value<long?>("updatedAt") ?? 0,
                    CreatedAt = o.Value<long?>("createdAt") ?? 0,
                    HasThumb = o.Value<bool?>("hasThumb") == true,
                    Size = o.Value<long?>("size") ?? -1,
                    Files = o.Value<int?>("files") ?? 0,
                    Revisions = o.Value<int?>("revisions") ?? 0,
                    StoredBytes = o.Value<long?>("storedBytes") ?? -1,
                    OwnerBytes = o.Value<long?>("ownerBytes") ?? -1,
                };
                // The moderation mark is read only when present. Otherwise ModPrivateAt stays 0
                // and ModPrivate stays false.
                if (o["modPrivate"] is JObject mp)
                {
                    c.ModPrivateAt = mp.Value<long?>("at") ?? 0;
                    c.ModPrivateReason = mp.Value<string>("reason") ?? "";
                    c.ModPrivateBy = mp.Value<string>("by") ?? "";
                }
                list.Add(c);
            }
            // The list is swapped as a whole, so readers never see a partly filled page.
            Contents = list;
            ContentsTotal = body?.Value<int?>("total") ?? list.Count;
            // Die Facetten kommen pro Antwort frisch – jede Filterdimension vollständig.
            var facets = body?["facets"] as JObject;
            // Each dimension is cleared before filling, so a value that drops out of the answer
            // also drops out of the facets.
            ReadFacet(facets?["type"] as JObject, FacetType);
            ReadFacet(facets?["vis"] as JObject, FacetVis);
            ReadFacet(facets?["status"] as JObject, FacetStatus);
            // The reported facet is a single number and falls back to 0, like the other facet
            // counts.
            FacetReported = facets?.Value<int?>("reported") ?? 0;
            // Wer wie viel (Anbieter-Liste, Speicher-Schau).
            var owners = new List<OwnerCount>();
            foreach (var t in body?["owners"] as JArray ?? new JArray())
            {
                if (t is not JObject o) continue;
                owners.Add(new OwnerCount
                {
                    Id = o.Value<string>("id") ?? "",
                    Name = o.Value<string>("name") ?? "",
                    Count = o.Value<int?>("count") ?? 0,
                    Bytes = o.Value<long?>("bytes") ?? -1,
                });
            }
            Owners = owners;
            // A missing quota also gives 0, which the field treats as no limit.
            QuotaBytes = body?.Value<long?>("quotaPerAuthorBytes") ?? 0;
            // Fehlt der Anbietername zum gesetzten Filter, aus den aktuellen
            // Ergebnissen nachziehen.
            if (ContentsOwner.Length > 0 && ContentsOwnerName.Length == 0)
                ContentsOwnerName = owners.FirstOrDefault(o => o.Id == ContentsOwner)?.Name
                    ?? list.FirstOrDefault(i => i.Owner == ContentsOwner)?.OwnerName
                    ?? "";
            ContentsLoaded = true;
            // An empty page past the end moves to the last page. For example, a total of 30
            // fetched at page 2 (offset 48) comes back empty, so the page becomes 1 and a later
            // TouchContents sees the new path.
            if (list.Count == 0 && ContentsPage > 0 && ContentsTotal > 0) SetContentsPage(ContentsPages - 1);
            Plugin.Trace($"[Forge/Mod] Inhalte {path}: {list.Count} von {ContentsTotal}.");
        }

        /// <summary>
        /// Counts that are not integers become 0 instead of failing the whole answer.
        /// </summary>
        private static void ReadFacet(JObject o, Dictionary<string, int> into)
        {
            into.Clear();
            if (o == null) return;
            foreach (var p in o.Properties())
                into[p.Name] = p.Value.Type == JTokenType.Integer ? (int)p.Value : 0;
        }

        // ── Was ich gemeldet habe ──

        internal static void TouchMine(bool force = false)
        {
            // Needs no unlock. The request goes out without token headers, and there is no shorter
            // retry after an error.
            if (!Ready || _mineBusy) return;
            float age = Time.unscaledTime - _mineAt;
            if (!force && age < MineFreshSec) return;
            _mineBusy = true;
            // A timestamp in the future, as set by LoadPreview, keeps the age negative and blocks
            // every call without force.
            _mineAt = Time.unscaledTime;
            OnlineRunner.Run(MineRun());
        }

        private static IEnumerator MineRun()
        {
            JObject body = null; ApiError e = null;
            yield return PmfApi.Get<JObject>("/me/reports", v => body = v, x => e = x, true, null);
            _mineBusy = false;
            // On error the previous map and MineLoaded are kept, so the card goes on showing the
            // last known state.
            if (e != null) { Plugin.Trace("[Forge/Mod] /me/reports: " + e); yield break; }
            // Cleared only after a successful answer, then refilled with one entry per content.
            Mine.Clear();
            int open = 0;
            foreach (var t in body?["contents"] as JArray ?? new JArray())
            {
                if (t is not JObject o) continue;
                var own = new Own
                {
                    Id = o.Value<string>("id") ?? "",
                    Kind = OnlineCatalog.Norm(o.Value<string>("type") ?? "map"),
                    Title = o.Value<string>("title") ?? "",
                    Status = o.Value<string>("status") ?? "",
                    HiddenBy = o.Value<string>("hiddenBy") ?? "",
                    Open = o.Value<int?>("open") ?? 0,
                    Total = o.Value<int?>("total") ?? 0
                };
                foreach (var rt in o["reports"] as JArray ?? new JArray())
                    if (rt is JObject r) own.Reports.Add(ParseReport(r));
                // Uses the same "kind:id" key that MineFor builds, so lookups must pass a kind
                // that normalises to the same value.
                Mine[own.Kind + ":" + own.Id] = own;
                open += own.Open;
            }
            // meldenNeu is true on the first load or when the open count changed, so the info line
            // is not repeated on every poll.
            bool meldenNeu = open != MineOpen || !MineLoaded;
            MineOpen = open;
            MineLoaded = true;
            Version++;
            // Kurz im Protokoll – die einzige Rückmeldung, die ein Melder sonst
            // nie bekäme, wenn die Sache wider Erwarten in Ordnung wäre.
            if (meldenNeu && open > 0)
                Plugin.Log.LogInfo($"[Forge/Mod] Zu deinen Inhalten gibt es {open} offene Meldung(en).");
        }

        // Die eigene Sicht auf einen Inhalt des markierten Typs.
        internal static Own MineFor(string kind, string id) =>
            string.IsNullOrEmpty(id) ? null
                : Mine.TryGetValue(OnlineCatalog.Norm(kind) + ":" + id, out var o) ? o : null;

        // Der Server kennt ein paar feste Texte; sie bekommen hier Überschrift und
        // Begründung. Unbekanntes bleibt Roh-Text.
        internal static string StatusDe(string s) => s switch
        {
            "active" => "sichtbar", "hidden" => "ausgeblendet",
            "removed" => "entfernt", "pending_review" => "in Prüfung", _ => s ?? ""
        };
        /// <summary>
        /// Unknown values pass through raw, and null becomes an empty string. The same holds for
        /// the reason texts below.
        /// </summary>
        internal static string StatusEn(string s) => s switch
        {
            "active" => "visible", "hidden" => "hidden",
            "removed" => "removed", "pending_review" => "pending review", _ => s ?? ""
        };
        /// <summary>
        /// Maps the fixed report reason codes. Any other code is shown as sent.
        /// </summary>
        internal static string ReasonDe(string r) => r switch
        {
            "broken" => "Funktioniert nicht", "license" => "Lizenz/Urheberrecht",
            "offensive" => "Anstößig", "malware" => "Schadsoftware", "other" => "Anderes", _ => r ?? ""
        };
        internal static string ReasonEn(string r) => r switch
        {
            "broken" => "Broken", "license" => "License/copyright",
            "offensive" => "Offensive", "malware" => "Malware", "other" => "Other", _ => r ?? ""
        };

        /// <summary>
        /// Moderation-specific codes get their own texts first. Every other code, including null,
        /// goes to the general PmfApi.Describe.
        /// </summary>
        internal static void Describe(ApiError e, out string de, out string en)
        {
            switch (e?.Code)
            {
                case "mod_disabled":
                    de = "Moderation ist auf dem Server nicht eingerichtet (Passwort fehlt)."; en = "Moderation is not set up on the server (no password)."; return;
                case "not_moderator":
                    de = "Dieses Steam-Konto ist kein Moderator."; en = "This Steam account is not a moderator."; return;
                case "mod_ticket_required":
                    de = "Steam hat dein Konto für diese Sitzung nicht bestätigt – "
                        + "Spiel neu starten (Steam muss laufen).";
                    en = "Steam did not confirm your account for this session – "
                        + "restart the game (Steam must be running)."; return;
                // Both token codes share one message, the same text TokenRejected stores for the
                // card.
                case "mod_token_invalid": case "mod_token_required":
                    de = "Die Freischaltung ist abgelaufen – bitte erneut entsperren.";
                    en = "The unlock has expired – please unlock again."; return;
                case "mod_locked":
                    de = "Entsperren ist vorübergehend gesperrt (zu viele Fehlversuche).";
                    en = "Unlocking is temporarily locked (too many failed attempts)."; return;
                // Answers a public action on content that the creator made private.
                case "owner_private":
                    de = "Der Ersteller hat das selbst privat gestellt – die Moderation stellt es nicht öffentlich.";
                    en = "The creator made this private themselves – moderation doesn’t make it public."; return;
            }
            PmfApi.Describe(e, out de, out en);
        }

        /// <summary>
        /// Under 120 s the time is shown in seconds, otherwise rounded up to whole minutes. For
        /// example, 90 gives "90 s", 120 gives (120+59)/60 = "2 min" and 600 gives "10 min".
        /// </summary>
        private static string Minutes(int sec) =>
            sec < 120 ? sec + " s" : ((sec + 59) / 60) + " min";

        // ── Vorschau: Release ohne Moderatoren testen ──
        // Die geladenen Daten werden durch Beispiele ersetzt.
        // Nichts wird gespeichert, kein Befehl geht hinaus – der nächste Abruf
        // (Aktualisieren / Inhalte holen) ist echt. Damit sieht das Ergebnis wie eine
        // einheitliche Moderationsliste aus, nicht wie ein Sonderstatus.
        internal static bool Preview { get; private set; } = false;

        /// <summary>
        /// Builds two sample groups with report ids of 0 or below, sets Preview, and optionally
        /// adds an own entry for the given content. The contents list is left as it was, and no
        /// request is sent.
        /// </summary>
        internal static void LoadPreview(string ownKind, string ownId)
        {
            long now = NowMs();
            var spam = new Group
            {
                Id = "vorschau_karte", Kind = "map", Title = "[Vorschau] Beispielkarte",
                Status = "hidden", Visibility = "public",
                Owner = "76561198000000001", OwnerName = "Beispiel-Autor",
                LastAt = now - 600000
            };
            spam.Reports.Add(new Report { Id = -1, ContentId = spam.Id, Reason = "license",
                Text = "Die Felsen stammen aus einem kostenpflichtigen Paket (Beispieltext).",
                CreatedAt = now - 600000, Reporter = "76561198000000002",
                ReporterName = "Spieler A", ReporterTrusted = true });
            spam.Reports.Add(new Report { Id = -2, ContentId = spam.Id, Reason = "broken",
                Text = "Startet nicht, hängt bei 80 % (Beispieltext).",
                CreatedAt = now - 3600000, Reporter = "76561198000000003",
                ReporterName = "Spieler B", ReporterTrusted = true });
            spam.Reports.Add(new Report { Id = -3, ContentId = spam.Id, Reason = "offensive",
                CreatedAt = now - 7200000, Reporter = "76561198000000004",
                ReporterName = "Neuling", ReporterTrusted = false });
            // The counters are set by hand, because adding reports to the list does not update
            // Open or Total.
            spam.Open = 3; spam.Total = 3;

            // Ein erledigter Eintrag bleibt sichtbar, damit der Filter nicht leer wirkt.
            var resolved = new Group
            {
                Id = "vorschau_asset", Kind = "asset", Title = "[Vorschau] Beispiel-Asset",
                Status = "active", Visibility = "unlisted",
                Owner = "76561198000000005", OwnerName = "Modellbauer",
                LastAt = now - 86400000
            };
            resolved.Reports.Add(new Report { Id = -4, ContentId = resolved.Id, Reason = "other",
                Text = "Viel zu groß skaliert (Beispieltext).",
                CreatedAt = now - 86400000, Reporter = "76561198000000002",
                ReporterName = "Spieler A", ReporterTrusted = true,
                Resolved = true });
            // The single resolved report counts toward Total only, so Open stays 0.
            resolved.Total = 1;

            Groups = new List<Group> { spam, resolved };
            // The totals match the samples: three open reports in the first group and four reports
            // overall.
            OpenTotal = 3; ReportTotal = 4;
            // With Preview set, TouchList without force, Act and ResolveRun all refuse, so the
            // samples stay on screen.
            ListLoaded = true; ListError = null; Preview = true;

            // The own entry is added only when a content id is given, under the same "kind:id" key
            // that MineRun uses.
            if (!string.IsNullOrEmpty(ownId))
            {
                var own = new Own { Id = ownId, Kind = OnlineCatalog.Norm(ownKind), Title = ownId,
                    Status = "hidden", HiddenBy = "auto", Open = 3, Total = 4 };
                own.Reports.Add(new Report { Reason = "broken", Text = "Spawn im Felsen (Beispieltext).",
                    CreatedAt = now - 900000 });
                own.Reports.Add(new Report { Reason = "license", CreatedAt = now - 1800000 });
                own.Reports.Add(new Report { Reason = "offensive", Text = "(Beispieltext)",
                    CreatedAt = now - 2700000 });
                own.Reports.Add(new Report { Reason = "other", CreatedAt = now - 90000000, Resolved = true });
                Mine[own.Kind + ":" + own.Id] = own;
                MineLoaded = true;
                // Eine Stunde frisch: ohne diese Sperre käme sofort eine echte
                // Antwort vom Server zurück und ersetzte die Vorschau.
                _mineAt = Time.unscaledTime + 3600f;
            }
            Version++;
            Plugin.Log.LogInfo("[Forge/Mod] Vorschau mit Beispielmeldungen geladen " +
                "(nur Anzeige, Server unverändert).");
        }

        /// <summary>
        /// Returns early unless a preview is active or _mineAt still lies in the future from a
        /// preview. Otherwise it clears the sample data, resets both timers and forces real
        /// fetches.
        /// </summary>
        internal static void ClearPreview()
        {
            if (!Preview && _mineAt <= Time.unscaledTime) return;
            Preview = false;
            // Contents are not touched, because LoadPreview never replaced them.
            Groups = new List<Group>(); ListLoaded = false;
            Mine.Clear(); MineLoaded = false; _mineAt = -9999f; _listAt = -9999f;
            Version++;
            // Echte Daten beim nächsten Öffnen.
            TouchList(true); TouchMine(true);
        }

        // ── Zustand für die Karte ──

        internal static JObject Describe() => new JObject
        {
            ["statusLoaded"] = StatusLoaded,
            ["moderator"] = Candidate,
            ["enabled"] = Enabled,
            ["level"] = Level,
            ["requiredLevel"] = RequiredLevel,
            ["levelOk"] = LevelOk,
            ["unlocked"] = Unlocked,
            ["unlockedUntil"] = Unlocked ? UnlockedUntil.ToString("yyyy-MM-ddTHH:mm:ss") : null,
            ["lockedForSec"] = LockRemainingSec,
            ["unlockBusy"] = UnlockBusy,
            ["message"] = UnlockDe,
            ["messageError"] = UnlockError,
            ["statusError"] = StatusError?.ToString(),
            ["showAll"] = ShowAll,
            ["listLoaded"] = ListLoaded,
            ["listBusy"] = ListBusy,
            ["listError"] = ListError?.ToString(),
            ["open"] = OpenTotal,
            ["total"] = ReportTotal,
            ["busyId"] = BusyId,
            ["contentsQuery"] = ContentsQuery,
            ["contentsOnlyModPrivate"] = ContentsOnlyModPrivate,
            ["contentsLoaded"] = ContentsLoaded,
            ["contentsFilter"] = new JObject
            {
                ["type"] = ContentsType, ["vis"] = ContentsVis, ["status"] = ContentsStatus,
                ["reported"] = ContentsReported, ["owner"] = ContentsOwner,
                ["ownerName"] = ContentsOwnerName, ["sort"] = ContentsSort,
                ["page"] = ContentsPage, ["pages"] = ContentsPages, ["perPage"] = ContentsPerPage
            },
            ["contentsFacets"] = new JObject
            {
                ["type"] = JObject.FromObject(FacetType),
                ["vis"] = JObject.FromObject(FacetVis),
                ["status"] = JObject.FromObject(FacetStatus),
                ["reported"] = FacetReported,
                ["owners"] = new JArray(Owners.Select(o => new JObject
                {
                    ["id"] = o.Id, ["name"] = o.Name, ["count"] = o.Count, ["bytes"] = o.Bytes
                })),
                ["quotaBytes"] = QuotaBytes
            },
            ["contentsBusy"] = ContentsBusy,
            ["contentsError"] = ContentsError?.ToString(),
            ["contentsTotal"] = ContentsTotal,
            ["contents"] = new JArray(Contents.Select(c => new JObject
            {
                ["id"] = c.Id, ["kind"] = c.Kind, ["title"] = c.Title,
                ["status"] = c.Status, ["visibility"] = c.Visibility,
                ["owner"] = c.Owner, ["ownerName"] = c.OwnerName, ["rev"] = c.Rev,
                ["openReports"] = c.OpenReports, ["downloads"] = c.Downloads,
                ["hasThumb"] = c.HasThumb,
                ["size"] = c.Size,
                ["files"] = c.Files,
                ["revisions"] = c.Revisions,
                ["storedBytes"] = c.StoredBytes,
                ["ownerBytes"] = c.OwnerBytes,
                ["modPrivate"] = c.ModPrivate ? new JObject
                {
                    ["at"] = c.ModPrivateAt,
                    ["reason"] = c.ModPrivateReason,
                    ["by"] = c.ModPrivateBy
                } : null
            })),
            ["inspect"] = ModInspect.Describe(),
            ["groups"] = new JArray(Groups.Select(g => new JObject
            {
                ["id"] = g.Id,
                ["kind"] = g.Kind,
                ["title"] = g.Title,
                ["status"] = g.Status,
                ["visibility"] = g.Visibility,
                ["owner"] = g.Owner,
                ["ownerName"] = g.OwnerName,
                ["open"] = g.Open,
                ["total"] = g.Total,
                ["modPrivate"] = g.ModPrivate,
                ["reports"] = new JArray(g.Reports.Select(r => new JObject
                {
                    ["id"] = r.Id,
                    ["reason"] = r.Reason,
                    ["text"] = r.Text,
                    ["createdAt"] = r.CreatedAt,
                    ["resolved"] = r.Resolved,
                    ["reporter"] = r.Reporter,
                    ["reporterName"] = r.ReporterName,
                    ["trusted"] = r.ReporterTrusted
                }))
            }))
        };

        /// <summary>
        /// The own view carries no reporter ids, names or trust flags, only reason, text, time and
        /// resolved state per report.
        /// </summary>
        internal static JObject DescribeMine() => new JObject
        {
            ["loaded"] = MineLoaded,
            ["open"] = MineOpen,
            ["contents"] = new JArray(Mine.Values.Select(c => new JObject
            {
                ["id"] = c.Id,
                ["kind"] = c.Kind,
                ["title"] = c.Title,
                ["status"] = c.Status,
                ["hiddenBy"] = c.HiddenBy,
                ["autoHidden"] = c.AutoHidden,
                ["open"] = c.Open,
                ["total"] = c.Total,
                ["reports"] = new JArray(c.Reports.Select(r => new JObject
                {
                    ["reason"] = r.Reason,
                    ["text"] = r.Text,
                    ["createdAt"] = r.CreatedAt,
                    ["resolved"] = r.Resolved
                }))
            }))
        };

        /// <summary>
        /// One content with its reports as built by ListRun or LoadPreview. Open and Total are
        /// counters kept beside the list and are not derived from it.
        /// </summary>
        internal sealed class Group
        {
            internal string Id = "", Kind = "map", Title = "", Status = "",
                Visibility = "", Owner = "", OwnerName = "";
            internal int Open, Total;
            /// <summary>
            /// Unix milliseconds of the newest report. It breaks ties between groups with equal
            /// Open counts.
            /// </summary>
            internal long LastAt;
            internal readonly List<Report> Reports = new List<Report>();
            internal DateTime Last => FromMs(LastAt);
            internal bool Private => string.Equals(Visibility, "unlisted", StringComparison.OrdinalIgnoreCase);
            // Von der Moderation selbst unsichtbar gestellt – sichtbar markiert, damit
            // niemand glaubt, der Ersteller habe das getan.
            internal long ModPrivateAt;
            internal string ModPrivateReason = "";
            internal string ModPrivateBy = "";
            /// <summary>
            /// True as soon as a moderation timestamp is set, whatever the reason and the name
            /// hold.
            /// </summary>
            internal bool ModPrivate => ModPrivateAt > 0;
        }

        /// <summary>
        /// One entry of the content browser, filled by ContentsRun and patched in place by
        /// PatchItem after an action.
        /// </summary>
        internal sealed class Item
        {
            internal string Id = "", Kind = "map", Title = "", Status = "",
                Visibility = "", Owner = "", OwnerName = "";
            internal int Rev, OpenReports, Downloads, Files, Revisions;
            /// <summary>
            /// -1 marks a size or byte count the server did not send. Rev feeds the thumbnail
            /// lookup.
            /// </summary>
            internal long UpdatedAt, CreatedAt, Size = -1, StoredBytes = -1, OwnerBytes = -1;
            internal long ModPrivateAt;
            internal string ModPrivateReason = "";
            internal string ModPrivateBy = "";
            internal bool Private => string.Equals(Visibility, "unlisted", StringComparison.OrdinalIgnoreCase);
            internal bool ModPrivate => ModPrivateAt > 0;
            internal DateTime Updated => FromMs(UpdatedAt);
            internal DateTime Created => FromMs(CreatedAt);
            internal bool HasThumb;
            /// <summary>
            /// Returns null without a thumbnail flag. Otherwise it asks ThumbCache with kind, id
            /// and revision.
            /// </summary>
            internal Texture2D Thumb => HasThumb ? ThumbCache.Get(Kind, Id, Rev) : null;
        }

        internal sealed class OwnerCount
        {
            internal string Id = "", Name = "";
            internal int Count;
            /// <summary>
            /// The owner's stored bytes for the storage view.
            /// </summary>
            internal long Bytes = -1;     // -1 = unbekannt
        }

        /// <summary>
        /// One of the account's own reported contents, from /me/reports or a preview.
        /// </summary>
        internal sealed class Own
        {
            internal string Id = "", Kind = "map", Title = "", Status = "", HiddenBy = "";
            internal int Open, Total;
            internal readonly List<Report> Reports = new List<Report>();
            /// <summary>
            /// True only for hidden content whose HiddenBy is exactly "auto", compared
            /// case-sensitively.
            /// </summary>
            internal bool AutoHidden => Status == "hidden" && HiddenBy == "auto";
        }

        internal sealed class Report
        {
            /// <summary>
            /// Real reports have server ids above 0. Preview reports use 0 or negative ids, which
            /// ResolveReport refuses.
            /// </summary>
            internal long Id, CreatedAt;
            internal string ContentId = "", Reason = "", Text = "",
                Reporter = "", ReporterName = "";
            internal bool Resolved, ReporterTrusted;
            internal DateTime Created => FromMs(CreatedAt);
        }

        /// <summary>
        /// Converts Unix milliseconds to local time. 0 or negative gives DateTime.MinValue, which
        /// stands for an unset time.
        /// </summary>
        private static DateTime FromMs(long ms) => ms > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime : DateTime.MinValue;
        /// <summary>
        /// Current UTC time in Unix milliseconds, the same scale as the server's expiresAt that
        /// Unlocked compares against.
        /// </summary>
        private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
