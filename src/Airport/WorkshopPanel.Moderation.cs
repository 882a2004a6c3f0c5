/*
 * Draws the Moderation area of the workshop screen as immediate-mode GUI, where each draw method
 * takes a top y and returns the new y, or a height for notices and cards. DrawModeration walks a
 * chain of gates in order: online on, status loaded, account a candidate, server password set,
 * Steam-ticket session, unlocked. It returns early at the first gate that fails, and only then
 * draws the tab bar and one tab. Clicks never change state mid-draw; they are queued with Later,
 * and the card actions go through AskModAction. State lives in the shared Moderation and
 * ModInspect objects plus the panel's _modPw and _modTab fields.
 */
using System;
using System.Linq;
using LorviNex.Online;
using UnityEngine;
using LorviNex.Editor;

using GUI = UnityEngine.GUI;

namespace LorviNex.Airport;

/// <summary>
///     The Moderation section of the workshop screen: greyed until this Steam account is on the
///     server's moderator list and unlocked with the moderator password; then tabs for the report
///     list, statistics, start page, featured and all content. Each reported item gets a card with
///     its reports and the hide / restore / remove / resolve actions.
/// </summary>
internal sealed partial class WorkshopPanel : MonoBehaviour
{
    // ---- Moderation ---------------------------------------------------------

    internal string ModVisibilityConfirmForBridge(string contentId, bool toPublic)
    {
        // Searches both the loaded content list and the report groups, case-insensitively, so the
        // dialog gets kind, title and open-report count from whichever one knows the id; with
        // neither it falls back to "map", the raw id and 0.
        var item = Moderation.Contents.FirstOrDefault(c => string.Equals(c.Id, contentId, StringComparison.OrdinalIgnoreCase));
        var group = Moderation.Groups.FirstOrDefault(c => string.Equals(c.Id, contentId, StringComparison.OrdinalIgnoreCase));
        var kind = item?.Kind ?? group?.Kind ?? "map";
        var title = item?.Title ?? group?.Title ?? contentId;
        AskModVisibility(kind, contentId, title, toPublic, item != null ? item.OpenReports : group != null ? group.Open : 0);
        // The dialog has already been requested by AskModVisibility; the caller only receives its
        // key.
        return ConfirmKey;
    }

    /// <summary>
    /// The getter calls Moderation.TouchStatus on every read. The section stays listed while it is
    /// the current section even if Candidate turns false, so an open view does not disappear.
    /// </summary>
    private bool ModSectionVisible
    {
        get
        {
            if (!OnlineConfig.IsEnabled) return false;
            Moderation.TouchStatus();
            return Moderation.Candidate || _section == Section.Mod;
        }
    }

    /// <summary>
    /// Each early return adds its message's height to y, so the caller lays out below whichever
    /// gate stopped the chain.
    /// </summary>
    private float DrawModeration(float x, float y, float w)
    {
        Moderation.TouchStatus();
        SectionTitle(x, y, w, Loc.Tr("Moderation", "Moderation"), Loc.Tr("Meldungen aus dem Online-Workshop", "Reports from the online workshop"));
        y += 50;
        if (!OnlineConfig.IsEnabled)
            return y + Empty(x, y, w, Icon.Flag, Loc.Tr("Online ist aus", "Online is off"), Loc.Tr("Die Moderation braucht den Online-Workshop ([Online] Enabled).", "Moderation needs the online workshop ([Online] Enabled)."));
        // A StatusError separates a failed status request (red, retrying) from one still pending
        // (muted).
        if (!Moderation.StatusLoaded)
        {
            var msg = Moderation.StatusError != null
                ? Loc.Tr("Server nicht erreichbar – neuer Versuch in Kürze.", "Server unreachable – retrying shortly.")
                : Loc.Tr("Prüfe die Berechtigung …", "Checking permission …");
            return y + StatusRow(x, y, w, Moderation.StatusError != null ? Ws.Red : Ws.Muted, msg);
        }
        if (!Moderation.Candidate)
            return y + Empty(x, y, w, Icon.User, Loc.Tr("Kein Zugang", "No access"),
                Loc.Tr("Dieses Steam-Konto steht nicht auf der Moderatorenliste des Servers.", "This Steam account is not on the server’s moderator list."));
        // Enabled being false means the server has no moderator password yet, so unlocking cannot
        // succeed; the notice shows how one is set.
        if (!Moderation.Enabled)
            return y + ModNotice(x, y, Mathf.Min(760f, w), Ws.Red, Loc.Tr("Auf dem Server ist noch kein Moderatoren-Passwort gesetzt", "No moderator password is set on the server yet"),
                Loc.Tr("Auf dem Entwickler-PC einmal ausführen:\npowershell -ExecutionPolicy Bypass -File \"…\\LorviNex\\server\\deploy\\set-mod-password.ps1\"\nDas Skript fragt das Passwort verdeckt ab und schreibt nur einen Hash auf den Server.",
                    "Run once on the developer PC:\npowershell -ExecutionPolicy Bypass -File \"…\\LorviNex\\server\\deploy\\set-mod-password.ps1\"\nThe script asks for the password without echo and stores only a hash on the server."));
        // LevelOk requires a session backed by a Steam ticket; the current level string is shown
        // escaped so it cannot inject markup.
        if (!Moderation.LevelOk)
        {
            var h = ModNotice(x, y, Mathf.Min(760f, w), Ws.Red, Loc.Tr("Steam hat dein Konto für diese Sitzung nicht bestätigt", "Steam did not confirm your account for this session"),
                Loc.Tr("Die Moderation verlangt eine Sitzung mit Steam-Ticket (jetzt: „" + TerminalText.Esc(Moderation.Level) +
                       "“). Steam muss laufen; danach neu anmelden.",
                    "Moderation requires a Steam-ticket session (now: “" + TerminalText.Esc(Moderation.Level) + "”). Steam must be running; then sign in again."));
            if (Button(new Rect(x, y + h + 8, 220, 38), Loc.Tr("Neu anmelden", "Sign in again"), Btn.Secondary, Icon.Rotate, true, 14))
            {
                // The session is invalidated first, then TouchStatus(true) is called, so the next
                // status check runs against a fresh sign-in.
                Later(() =>
                {
                    PmfSession.Invalidate();
                    Moderation.TouchStatus(true);
                });
            }
            return y + h + 56;
        }

        // Tabs appear only after a successful unlock; until then the password card is the whole
        // section.
        if (!Moderation.Unlocked) return DrawModUnlock(x, y, w);

        y += DrawModTabs(x, y);
        // Any tab value not matched here, including the default, falls through to the report list.
        if (_modTab == ModTab.Stats) return DrawModStats(x, y, w);
        if (_modTab == ModTab.News) return DrawModNews(x, y, w);
        if (_modTab == ModTab.Featured) return DrawModFeatured(x, y, w);
        if (_modTab == ModTab.Contents) return DrawModContents(x, y, w);
        return DrawModList(x, y, w);
    }

    /// <summary>
    /// The card height is 44 px for the title plus the wrapped body height plus Gap, and the body
    /// is measured at w - 60, the same width it is drawn with, so the text never overflows the
    /// card.
    /// </summary>
    private float ModNotice(float x, float y, float w, Color c, string title, string text)
    {
        var bodyStyle = St(F.Body, 13, Ws.Text, TextAnchor.UpperLeft, true);
        var bodyH = Height(bodyStyle, text, w - 60);
        var h = 44 + bodyH + Gap;
        var card = new Rect(x, y, w, h);
        // The fill uses the accent colour at 13% alpha and the border at 45%, so one colour
        // parameter tints the whole card.
        Fill(card, new Color(c.r, c.g, c.b, 0.13f), 12);
        Stroke(card, new Color(c.r, c.g, c.b, 0.45f), 1, 12);
        IconAt(new Rect(x + Gap, y + 20, Gap, Gap), Icon.Flag, c);
        Label(new Rect(x + 46, y + 16, w - 60, 26), title, St(F.Body, 15, Ws.Text, bold: true));
        Label(new Rect(x + 46, y + 44, w - 60, bodyH), text, bodyStyle);
        return h;
    }

    private float DrawModUnlock(float x, float y, float w)
    {
        // The card is at most 560 px wide, whatever the panel width.
        var width = Mathf.Min(560, w);
        var y0 = y;
        // BoxBg and BoxEnd share the key "modunlock" and BoxEnd gets the start y0, so the
        // background spans everything drawn between them.
        BoxBg("modunlock", x, y, width, null, 12);
        var cx = x + 24;
        var cw = width - 48;
        y += 22;
        IconAt(new Rect(cx, y, 22, 22), Icon.User, Ws.Accent);
        Label(new Rect(cx + 32, y - 4, cw - 32, 30), Loc.Tr("MODERATION ENTSPERREN", "UNLOCK MODERATION"), St(F.Title, 22, Ws.Text));
        y += 36;
        var who = TerminalText.Esc(PmfSession.PersonaName.Length > 0 ? PmfSession.PersonaName : PmfSession.SteamId);
        var info = Loc.Tr("Zwei Faktoren: dein Steam-Konto <b>" + who + "</b> (von Steam bestätigt) und das Moderatoren-Passwort. Das Passwort wird nirgends gespeichert; die Freischaltung gilt höchstens 8 Stunden und nur für diese Sitzung.",
            "Two factors: your Steam account <b>" + who + "</b> (confirmed by Steam) and the moderator password. The password is never stored; the unlock lasts at most 8 hours and only for this session.");
        var infoStyle = St(F.Body, 13, Ws.Muted, TextAnchor.UpperLeft, true);
        var infoH = Height(infoStyle, info, cw);
        Label(new Rect(cx, y, cw, infoH), info, infoStyle);
        y += infoH + 16;
        Caps(new Rect(cx, y, cw, 16), Loc.Tr("Passwort", "Password"));
        y += 22;
        var lockSec = Moderation.LockRemainingSec;
        var busy = Moderation.UnlockBusy;
        // Unlocking needs all three: no request in flight, no lockout time left, and a non-empty
        // password.
        var unlockEnabled = !busy && lockSec == 0 && _modPw.Length > 0;
        var e = Event.current;
        // Enter counts only while this password field holds focus, so Enter pressed elsewhere on
        // the screen does not submit.
        var enterPressed = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) && GuiFocus.Name() == ModPwControl;
        _modPw = PasswordInput(new Rect(cx, y, cw, 38), _modPw, ModPwControl, lockSec > 0 || busy);
        y += 48;
        if (Button(new Rect(cx, y, cw, 44), busy ? Loc.Tr("Prüfe …", "Checking …") : Loc.Tr("ENTSPERREN", "UNLOCK"), Btn.Primary, Icon.Check, unlockEnabled, 16, true) || (enterPressed && unlockEnabled))
        {
            // Using the event stops other controls in the same pass from also reacting to this
            // Enter.
            if (enterPressed) e.Use();
            var pw = _modPw;
            // The field is cleared at once, and only the local copy is captured by the deferred
            // closure.
            _modPw = "";
            Later(() =>
            {
                // Dropping keyboard focus keeps the password field from holding on to the cleared
                // input after submitting.
                GUIUtility.keyboardControl = 0;
                // The server's two-language message is shown through Say, flagged as an error when
                // ok is false.
                Moderation.Unlock(pw, (ok, de, en) => Say(Loc.Tr(de, en), !ok));
            });
        }
        y += 54;
        // A running lockout overrides the last unlock message; without one, the last
        // German/English message from Moderation is used, which may be empty.
        var msg = lockSec > 0 ? Loc.Tr("Zu viele Fehlversuche – gesperrt, noch " + LockText(lockSec) + ".", "Too many failed attempts – locked, " + LockText(lockSec) + " left.") : Loc.Tr(Moderation.UnlockDe, Moderation.UnlockEn);
        if (msg.Length > 0)
        {
            var msgStyle = St(F.Body, 13, (Moderation.UnlockError || lockSec > 0) ? Ws.Red : Ws.Muted, TextAnchor.UpperLeft, true);
            // The message is escaped before measuring so the measured height matches the text
            // actually drawn.
            var msgH = Height(msgStyle, TerminalText.Esc(msg), cw);
            Label(new Rect(cx, y, cw, msgH), TerminalText.Esc(msg), msgStyle);
            y += msgH + 10;
        }

        y += 10;
        BoxEnd("modunlock", y0, y);
        return y;
    }

    /// <summary>
    /// Under a minute it shows seconds; otherwise minutes rounded up: 45 gives "45 s", 61 gives
    /// (61+59)/60 = "2 min", 120 gives 179/60 = "2 min".
    /// </summary>
    private static string LockText(int sec) => sec < 60 ? sec + " s" : ((sec + 59) / 60) + " min";

    /// <summary>
    /// The value is masked with '*' and capped at 128 characters; a null value is treated as an
    /// empty string.
    /// </summary>
    private string PasswordInput(Rect r, string value, string name, bool disabled)
    {
        var focused = GuiFocus.Name() == name;
        Fill(r, Ws.Inset, 7);
        Stroke(r, focused ? Ws.Accent : Hot(r) ? Ws.Line : Ws.LineSoft, focused ? 1.5f : 1, 7);
        IconAt(new Rect(r.x + 10, r.y + (r.height - 16) * 0.5f, 16, 16), Icon.Eye, focused ? Ws.Accent : Ws.Muted);
        var fieldRect = new Rect(r.x + 32, r.y, r.width - 40, r.height);
        // GUI.enabled is saved and restored so disabling this field does not grey out the controls
        // drawn after it.
        var prev = GUI.enabled;
        GUI.enabled = !disabled;
        // The name must be set right before the field so GuiFocus can tell later whether this
        // control has focus.
        GUI.SetNextControlName(name);
        var next = GUI.PasswordField(fieldRect, value ?? "", '*', 128, _fieldStyle(16));
        GuiFocus.Track(name, fieldRect);
        GUI.enabled = prev;
        // The placeholder is drawn only when the field is empty and unfocused, so it never
        // overlaps typed characters.
        if (string.IsNullOrEmpty(next) && !focused)
            Label(fieldRect, Loc.Tr("Moderatoren-Passwort", "Moderator password"), St(F.Body, 14, Ws.Faint));
        return next ?? "";
    }

    private float DrawModList(float x, float y, float w)
    {
        // DrawModList requests the report list on every draw; Refresh passes true to force a
        // reload.
        Moderation.TouchList();
        var all = Moderation.ShowAll;
        var bx = x;
        var open = Loc.Tr("Offen (" + Moderation.OpenTotal + ")", "Open (" + Moderation.OpenTotal + ")");
        var wOpen = ChipWidth(open) + 10;
        if (Chip(new Rect(bx, y, wOpen, 32), open, !all))
            Later(() => { Moderation.SetShowAll(false); });
        bx += wOpen + 8;
        // The "All" chip shows a count only when that mode is active and the list has loaded;
        // otherwise it is plain "All".
        var everyone = all && Moderation.ListLoaded
            ? Loc.Tr("Alle (" + Moderation.ReportTotal + ")", "All (" + Moderation.ReportTotal + ")")
            : Loc.Tr("Alle", "All");
        var wAll = ChipWidth(everyone) + 10;
        if (Chip(new Rect(bx, y, wAll, 32), everyone, all))
            Later(() => { Moderation.SetShowAll(true); });
        bx += wAll + 16;
        if (Button(new Rect(bx, y, 150, 32), Moderation.ListBusy ? Loc.Tr("Lädt …", "Loading …") : Loc.Tr("Aktualisieren", "Refresh"), Btn.Secondary, Icon.Rotate, !Moderation.ListBusy))
            Later(() => { Moderation.TouchList(true); });
        if (Button(new Rect(x + w - 130, y, 130, 32), Loc.Tr("Sperren", "Lock"), Btn.Ghost, Icon.Cross))
            Later(() =>
            {
                Moderation.Lock();
                Say(Loc.Tr("Moderation gesperrt.", "Moderation locked."));
            });
        // The unlock expiry sits right-aligned just left of the Lock button, formatted as local
        // hours and minutes.
        Label(new Rect(x + w - 460, y, 320, 32), Loc.Tr("entsperrt bis " + Moderation.UnlockedUntil.ToString("HH:mm"), "unlocked until " + Moderation.UnlockedUntil.ToString("HH:mm")), St(F.Hand, 16, Ws.Green, TextAnchor.MiddleRight));
        y += 46;
        if (Moderation.Preview)
            y += StatusRow(x, y, w, Ws.Accent, Loc.Tr("Vorschau mit Beispieldaten (nur Anzeige) – „Aktualisieren“ lädt die echte Liste.", "Preview with sample data (display only) – “Refresh” loads the real list."));
        if (Moderation.ListError != null)
            y += StatusRow(x, y, w, Ws.Red, Loc.Tr("Meldungen nicht geladen: ", "Could not load reports: ") + TerminalText.Esc(PmfApi.Text(Moderation.ListError)));
        // Errors and the preview notice are drawn first, so a failed reload still explains itself
        // above the loading row.
        if (!Moderation.ListLoaded)
            return y + StatusRow(x, y, w, Ws.Muted, Loc.Tr("Lade Meldungen …", "Loading reports …"));
        var groups = Moderation.Groups;
        // An empty list in "Open" mode offers a button that switches to "All", because resolved
        // reports are only listed there.
        if (groups.Count == 0)
            return y + (all
                ? Empty(x, y, w, Icon.Check, Loc.Tr("Noch keine Meldungen", "No reports yet"), Loc.Tr("Bisher hat niemand etwas gemeldet.", "Nobody has reported anything so far."))
                : Empty(x, y, w, Icon.Check, Loc.Tr("Keine offenen Meldungen", "No open reports"), Loc.Tr("Alles erledigt. Unter „Alle“ stehen auch die erledigten.", "All done. “All” also lists resolved ones."),
                    Loc.Tr("Alle anzeigen", "Show all"), () => Moderation.SetShowAll(true)));
        // Cards are at most 1100 px wide and stacked with 14 px between them; ModGroupCard returns
        // a height, not a y.
        var gw = Mathf.Min(1100f, w);
        foreach (var g in groups) y += ModGroupCard(g, x, y, gw) + 14;
        return y;
    }

    /// <summary>
    /// Any status not named here, including an empty one, is drawn muted.
    /// </summary>
    private static Color StatusColor(string s)
    {
        switch (s)
        {
            case "active": return Ws.Green;
            case "hidden": return Ws.Red;
            case "removed": return new Color(0.55f, 0.2f, 0.18f);
            case "pending_review": return Ws.Blue;
            default: return Ws.Muted;
        }
    }

    private float ModGroupCard(Moderation.Group g, float x, float y, float w)
    {
        // Kind and id together form the box key, so a map and another kind with the same id get
        // separate backgrounds.
        var key = "modg:" + g.Kind + ":" + g.Id;
        var y0 = y;
        // A card whose content is fully resolved stays visible but recedes, so the one that still
        // holds open reports is what the eye lands on in a long list.
        BoxBg(key, x, y, w, g.Open > 0 ? (Color?)null : new Color(Ws.Panel.r, Ws.Panel.g, Ws.Panel.b, 0.6f), 12);
        if (g.Open > 0) Fill(new Rect(x, y + 12, 4, 40), Ws.Accent, 2);
        var cx = x + Gap + 4;
        var cw = w - 44;
        y += 16;
        var title = TerminalText.Esc(g.Title.Length > 0 ? g.Title : g.Id);
        var titleStyle = St(F.Title, 22, Ws.Text);
        // The title gets at most 55% of the content width, leaving the row's right side for the
        // kind, status and privacy badges.
        var tw = Mathf.Min(Measure(titleStyle, title) + 4, cw * 0.55f);
        var titleRect = new Rect(cx, y, tw, 30);
        var titleHot = Hot(titleRect);
        Label(titleRect, title, St(F.Title, 22, titleHot ? Ws.Accent : Ws.Text));
        if (titleHot) Fill(new Rect(titleRect.x, titleRect.yMax - 2, titleRect.width, 1.5f), Ws.Accent);
        if (Click(titleRect))
        {
            var gg = g;
            Later(() => { OpenModContent(gg); });
        }

        var tagX = cx + tw + 12;
        tagX += Badge(tagX, y + 6, KindWord(g.Kind).ToUpperInvariant(), Ws.Accent) + 6;
        tagX += Badge(tagX, y + 6, Loc.Tr(Moderation.StatusDe(g.Status), Moderation.StatusEn(g.Status)).ToUpperInvariant(), StatusColor(g.Status), g.Status != "active") + 6;
        // At most one privacy badge is shown; a moderator-set private state takes precedence over
        // the owner's own private flag.
        if (g.ModPrivate)
            tagX += Badge(tagX, y + 6, Loc.Tr("VON MODERATION PRIVAT", "PRIVATE BY MODERATION"), Ws.Red, true) + 6;
        else if (g.Private)
            tagX += Badge(tagX, y + 6, Loc.Tr("PRIVAT", "PRIVATE"), Ws.Red) + 6;
        y += 34;
        var who = TerminalText.Esc(g.OwnerName.Length > 0 ? g.OwnerName : g.Owner);
        Label(new Rect(cx, y, cw, 20), Loc.Tr("von <b>" + who + "</b> · " + TerminalText.Esc(g.Id) + " · <b>" + g.Open + "</b> offen · " + g.Total + " gesamt · zuletzt " + DateTimeText(g.Last),
            "by <b>" + who + "</b> · " + TerminalText.Esc(g.Id) + " · <b>" + g.Open + "</b> open · " + g.Total + " total · last " + DateTimeText(g.Last)), St(F.Body, 13, Ws.Muted));
        y += 30;
        // Only the first PerPage reports are drawn; the rest are summed up in a single line below.
        foreach (var r in g.Reports.Take(PerPage))
        {
            var datum = DateTimeText(r.Created);
            Label(new Rect(cx, y, 128, 22), datum, St(F.Body, 12, Ws.Muted));
            var rx = cx + 132;
            // The reasons malware and offensive get red badges; every other reason uses the accent
            // colour.
            rx += Badge(rx, y + 2, Loc.Tr(Moderation.ReasonDe(r.Reason), Moderation.ReasonEn(r.Reason)).ToUpperInvariant(), r.Reason is "malware" or "offensive" ? Ws.Red : Ws.Accent) + 8;
            if (r.Resolved) rx += Badge(rx, y + 2, Loc.Tr("ERLEDIGT", "RESOLVED"), Ws.Green) + 8;
            var melder = TerminalText.Esc(r.ReporterName.Length > 0 ? r.ReporterName : r.Reporter);
            var melderText = Loc.Tr("gemeldet von " + melder + (r.ReporterTrusted ? "" : " (neues Konto, zählt nicht für Auto-Ausblenden)"),
                "reported by " + melder + (r.ReporterTrusted ? "" : " (new account, doesn’t count for auto-hide)"));
            // A 104 px Resolve button is reserved only for unresolved reports, and the reporter
            // label shrinks by that width plus 8 px: with x = 0 and w = 1000 the button starts at
            // 874 and the label ends at 866.
            var meldewRight = r.Resolved ? 0 : 104;
            Label(new Rect(rx, y, x + w - 22 - meldewRight - 8 - rx, 22), melderText, St(F.Body, 12, Ws.Muted));
            // Resolve is disabled while any moderation action runs, not just one on this group.
            if (!r.Resolved && Button(new Rect(x + w - 22 - meldewRight, y - 2, meldewRight, 26), Loc.Tr("Erledigt", "Resolve"), Btn.Ghost, Icon.Check, Moderation.BusyId.Length == 0, 12))
            {
                var gg = g;
                var rid = r.Id;
                Later(() => { Moderation.ResolveReport(rid, (ok, _, _) => Say(Loc.Tr(ok ? "Meldung erledigt" : "Meldung nicht als erledigt markiert – Verbindung prüfen", ok ? "Report marked as handled" : "Report not marked handled – check the connection"), !ok)); });
            }

            y += 26;
            if (r.Text.Length > 0)
            {
                var quote = Loc.Tr("„", "“") + TerminalText.Esc(r.Text) + Loc.Tr("“", "”");
                var qStyle = St(F.Body, 14, Ws.Text, TextAnchor.UpperLeft, true);
                var qH = Height(qStyle, quote, cw - 132);
                Label(new Rect(cx + 132, y, cw - 132, qH), quote, qStyle);
                y += qH + 4;
            }

            y += 6;
            // The separator line is drawn only on repaint events.
            if (Repaint)
                Fill(new Rect(cx, y - 3, cw, 1), new Color(Ws.LineSoft.r, Ws.LineSoft.g, Ws.LineSoft.b, 0.3f));
        }

        if (g.Reports.Count > PerPage)
        {
            Label(new Rect(cx, y, cw, 20), Loc.Tr("… und " + (g.Reports.Count - PerPage) + " weitere", "… and " + (g.Reports.Count - PerPage) + " more"), St(F.Body, 12, Ws.Muted));
            y += 24;
        }

        y += 8;
        // busy blocks every card's actions; mine marks only the card whose id matches the running
        // action.
        var busy = Moderation.BusyId.Length > 0;
        var mine = busy && string.Equals(Moderation.BusyId, g.Id, StringComparison.OrdinalIgnoreCase);
        var actionGap = 12f;
        // Four buttons share the row with three 12 px gaps; for cw = 956, (956 - 36) / 4 = 230 is
        // capped to 200.
        var aw = Mathf.Min(200f, (cw - 3 * actionGap) / 4);
        var bx = cx;
        // The allowed actions follow the status: pending_review allows both hiding and restoring,
        // and restoring it sends "approve"; an empty status allows neither removing nor privacy
        // changes.
        var canHide = g.Status is "active" or "pending_review";
        var canShow = g.Status is "hidden" or "removed" or "pending_review";
        var canRemove = g.Status != "removed" && g.Status.Length > 0;
        if (Button(new Rect(bx, y, aw, 36), Loc.Tr("Ausblenden", "Hide"), Btn.Danger, Icon.Eye, !busy && canHide))
        {
            var gg = g;
            Later(() => AskModAction(gg, "hide"));
        }

        bx += aw + actionGap;
        if (Button(new Rect(bx, y, aw, 36), Loc.Tr("Wiederherstellen", "Restore"), Btn.Green, Icon.Rotate, !busy && canShow))
        {
            var gg = g;
            Later(() => AskModAction(gg, gg.Status == "pending_review" ? "approve" : "restore"));
        }

        bx += aw + actionGap;
        if (Button(new Rect(bx, y, aw, 36), Loc.Tr("Entfernen", "Remove"), Btn.Danger, Icon.Trash, !busy && canRemove))
        {
            var gg = g;
            Later(() =>
            {
                // Remove never runs directly. It first passes the confirmation dialog (ConfirmKey),
                // and only its confirm callback calls Act.
                AskModAction(gg, "remove");
            });
        }

        bx += aw + actionGap;
        // "Done" resolves every report of the group (the "dismiss" action). It is enabled only
        // while open reports remain.
        if (Button(new Rect(bx, y, aw, 36), Loc.Tr("Erledigt", "Done"), Btn.Secondary, Icon.Check, !busy && g.Open > 0))
        {
            var gg = g;
            Later(() => AskModAction(gg, "dismiss"));
        }

        y += 44;
        var ax = cx;
        // An empty status is treated like a removed item, so the privacy and editor buttons stay
        // disabled.
        var alreadyRemoved = g.Status == "removed" || g.Status.Length == 0;
        var inspectBusy = ModInspect.Busy;
        // Exactly one privacy button is shown, chosen by whether moderation already made the item
        // private.
        if (g.ModPrivate)
        {
            if (Button(new Rect(ax, y, aw, 36), Loc.Tr("Wieder öffentlich", "Make public again"), Btn.Green, Icon.Eye, !busy && !inspectBusy && !alreadyRemoved))
            {
                var gg = g;
                Later(() => AskModAction(gg, "public"));
            }
        }
        else
        {
            if (Button(new Rect(ax, y, aw, 36), Loc.Tr("Privat stellen", "Make private"), Btn.Danger, Icon.User, !busy && !inspectBusy && !alreadyRemoved))
            {
                var gg = g;
                Later(() => AskModAction(gg, "private"));
            }
        }

        ax += aw + actionGap;
        // Only maps can be opened in the editor, and only while no inspection runs and CanInspect
        // allows it.
        if (g.Kind == "map")
        {
            if (Button(new Rect(ax, y, aw, 36), Loc.Tr("Im Editor öffnen", "Open in editor"), Btn.Secondary, Icon.Wrench, !busy && !inspectBusy && !alreadyRemoved && CanInspect))
            {
                var mid = g.Id;
                Later(() => StartModInspect(mid));
            }
        }

        y += 44;
        // For moderator-private items, the time, reason and moderator are shown as a wrapped line
        // under the buttons.
        if (g.ModPrivate)
        {
            var modpriv = ModPrivateLine(g.ModPrivateAt, g.ModPrivateReason, g.ModPrivateBy);
            var tagsStyle = St(F.Body, 12, Ws.Text, TextAnchor.UpperLeft, true);
            var tagsH = Height(tagsStyle, modpriv, cw);
            Label(new Rect(cx, y, cw, tagsH), modpriv, tagsStyle);
            y += tagsH + 6;
        }

        // The inspector card applies only to the group it was opened for.
        if (ModInspect.State != ModInspect.Phase.Idle && string.Equals(ModInspect.Id, g.Id, StringComparison.OrdinalIgnoreCase))
            y = ModInspectStatus(cx, y, cw);
        // The working hint appears only on the card whose action is running.
        if (mine)
        {
            Label(new Rect(cx, y, cw, 20), Loc.Tr("Wird ausgeführt …", "Working …"), St(F.Hand, 16, Ws.Accent));
            y += 24;
        }
        y += 8;
        BoxEnd(key, y0, y);
        // Returns the card's height rather than its bottom y, which DrawModList adds together with
        // the 14 px gap.
        return y - y0;
    }
}
