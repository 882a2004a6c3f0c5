/*
 * Draws the moderation view of one workshop content item, its rows in the contents list, the
 * confirmation dialogs for visibility changes, and the moderation box shown on an item's public
 * page. The GUI is immediate-mode: each draw method takes a starting y, lays out its controls and
 * returns a height or the next y, so callers can stack sections. Button handlers do not change
 * panel state directly; they queue work through Later, so the current frame's layout finishes
 * before _modDetailId, the tab or the filters change. A visibility change goes from
 * AskModVisibility to a confirm dialog and then to Moderation.Act. Map inspection goes from
 * StartModInspect to ModInspect.Open, and ModInspectStatus shows its progress. Moderation.BusyId
 * and ModInspect.Busy are shared busy flags, and most actions are disabled while either is set.
 */
using System;
using System.Linq;
using LorviNex.Generation;
using LorviNex.Online;
using static LorviNex.Online.Moderation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorviNex.Airport;

internal sealed partial class WorkshopPanel
{
    /// <summary>
    /// Lays out two columns: the thumbnail and notices on the left, tracked by iy, and the title,
    /// badges, property box and action box on the right, tracked by ry. It returns the y below
    /// whichever column ends lower.
    /// </summary>
    private float DrawModContentDetail(float x, float y, float w)
    {
        // The fresh copy from Contents is preferred so reloaded data shows up. The cached
        // _modDetail keeps the view open when the item is not in the loaded list, such as the
        // placeholder created by ShowModContentsForBridge.
        var c = Contents.FirstOrDefault(it => it.Id == _modDetailId) ?? _modDetail;
        // With nothing found and nothing cached, the detail closes and y is returned unchanged, so
        // no space is used.
        if (c == null) { _modDetailId = null; return y; }
        // The item is cached so the view survives if a later reload drops it from Contents.
        _modDetail = c;
        if (Button(new Rect(x, y, 190, 34), Loc.Tr("Zurück zur Liste", "Back to list"), Btn.Ghost, Icon.ChevL)) { Later(() => _modDetailId = null); }
        y += 48;

        // The thumbnail takes 44% of the width, capped at 560: w = 1000 gives 440, and w = 1400
        // gives 616, which is clamped to 560. The info column starts 28 px to the right of it.
        var shot = Mathf.Min(560, Mathf.Round(w * 0.44f));
        var infoX = x + shot + 28;
        var infoW = w - shot - 28;
        // The thumbnail is 16:9, so a 560 px thumbnail is 315 px tall.
        var thumb = new Rect(x, y, shot, Mathf.Round(shot * 9f / 16f));
        var style = c.Thumb;
        // Removed content draws its image at 35% opacity; all other statuses draw at full opacity.
        if (style != null) Image(thumb, style, 12, ScaleMode.ScaleAndCrop, c.Status == "removed" ? 0.35f : 1);
        else
        {
            Fill(thumb, Ws.Studio, 12);
            IconAt(new Rect(thumb.center.x - 36, thumb.center.y - 36, 72, 72), ModKindIcon(c.Kind), new Color(1, 1, 1, 0.22f));
            Label(new Rect(thumb.x + 16, thumb.yMax - 34, thumb.width - 32, 24), Loc.Tr("Kein Vorschaubild", "No preview image"), St(F.Hand, 16, new Color(1, 1, 1, 0.6f)));
        }

        // Notices stack below the thumbnail in their own y, independent of the right column's ry.
        var iy = thumb.yMax + 16f;
        if (c.ModPrivate)
        {
            var why = ModPrivateLine(c.ModPrivateAt, c.ModPrivateReason, c.ModPrivateBy);
            // ModNotice returns its drawn height; the extra 12 px separates it from a following
            // reports notice.
            iy += ModNotice(x, iy, shot, Ws.Red, Loc.Tr("Von der Moderation privat gestellt", "Made private by moderation"), why) + 12f;
        }
        if (c.OpenReports > 0)
        {
            iy += ModNotice(x, iy, shot, Ws.Accent, Loc.Tr($"{c.OpenReports} offene Meldung(en)", $"{c.OpenReports} open report(s)"), Loc.Tr("Gründe, Texte und Melder stehen im Reiter „Meldungen“.", "Reasons, texts and reporters are in the “Reports” tab.")) + 8f;
            // The reports tab opens on the open reports only, freshly loaded.
            if (Button(new Rect(x, iy, 220, 34), Loc.Tr("Meldungen ansehen", "View reports"), Btn.Secondary, Icon.Flag)) { Later(() => { _modTab = ModTab.Reports; SetShowAll(false); TouchList(true); }); }
            iy += 46f;
        }

        var ry = y;
        // An empty title falls back to the Id, and the text goes through TerminalText.Esc before
        // it is drawn.
        var title = TerminalText.Esc(c.Title.Length > 0 ? c.Title : c.Id);
        // The title height is measured with wrapping, so a long title pushes the badges down
        // instead of overlapping them.
        var th = Height(St(F.Title, 30, Ws.Text, TextAnchor.UpperLeft, true), title, infoW);
        Label(new Rect(infoX, ry, infoW, th), title, St(F.Title, 30, Ws.Text, TextAnchor.UpperLeft, true));
        ry += th + 8;
        var bx = infoX;
        // Badge returns its width; adding 6 leaves a gap before the next badge.
        bx += Badge(bx, ry, KindWord(c.Kind).ToUpperInvariant(), ModKindColor(c.Kind), true, 11) + 6;
        bx += Badge(bx, ry, ModStatusLabel(c.Status).ToUpperInvariant(), StatusColor(c.Status), c.Status != "active", 11) + 6;
        // The visibility badge is red when either the moderation or the creator made the item
        // private, and green otherwise.
        bx += Badge(bx, ry, ModVisLabel(ModVisOf(c)).ToUpperInvariant(), c.ModPrivate || c.Private ? Ws.Red : Ws.Green, c.ModPrivate, 11) + 6;
        ry += 34;

        // Eigenschaften des Inhalts.
        var propsTop = ry;
        BoxBg("modinfo", infoX, ry, infoW);
        // Keys start 20 px inside the box in a 150 px column, and values start right after that
        // column. The value width subtracts both 20 px paddings and the key column.
        var k = infoX + 20; const float kw = 150; var v = k + kw; var vw = infoW - 40 - kw;
        ry += 14;
        // This local function captures ry, so every Row call draws one key/value line and advances
        // 26 px.
        void Row(string kx, string va) { KeyRow(k, ry, kw, vw, kx, va); ry += 26; }
        Row(Loc.Tr("Id", "Id"), TerminalText.Esc(c.Id));
        // The creator row is drawn by hand instead of with Row because its value is a clickable
        // link.
        Label(new Rect(k, ry, kw, 24), Loc.Tr("Ersteller", "Creator"), St(F.Body, 13, Ws.Muted));
        var owner = TerminalText.Esc(ModOwnerName(c));
        var os = St(F.Body, 13, Ws.Text);
        // The click area is only as wide as the text plus 4 px, capped at the value column, so
        // empty space to the right is not clickable.
        var orb = new Rect(v, ry, Mathf.Min(Measure(os, owner) + 4, vw), 24);
        var ohot = Hot(orb);
        Label(orb, owner, St(F.Body, 13, ohot ? Ws.Accent : Ws.Text));
        // On hover, a 1 px underline is drawn 3 px above the bottom of the link.
        if (ohot) Fill(new Rect(orb.x, orb.yMax - 3, orb.width - 4, 1), Ws.Accent);
        if (Click(orb)) Later(() =>
        {
            // The click leaves the detail view, clears the search and goes to page 0, so the
            // owner-filtered list starts at its first page.
            _modDetailId = null;
            // The author filter takes the SteamID; without a valid one the filter is cleared.
            _modTab = ModTab.Contents; _modQuery = ""; SetContentsOwner(c.Owner, c.OwnerName);
            _page = 0; TouchContents(true);
        });
        ry += 26;
        Row(Loc.Tr("SteamID", "SteamID"), TerminalText.Esc(c.Owner));
        // With Rev 5 and Revisions 3, this shows "5 (3 stored)"; with Revisions 0 it shows only
        // "5".
        Row(Loc.Tr("Revision", "Revision"), c.Revisions > 0 ? Loc.Tr($"{c.Rev} ({c.Revisions} gespeichert)", $"{c.Rev} ({c.Revisions} stored)") : c.Rev.ToString());
        // A negative size hides the row. StoredBytes and OwnerBytes use the same convention below.
        if (c.Size >= 0)
        {
            var sz = ModSize(c.Size) + (c.Files > 0 ? Loc.Tr($" · {c.Files} Dateien", $" · {c.Files} files") : "");
            Row(Loc.Tr("Größe (entpackt)", "Size (unpacked)"), c.Size >= ModBigBytes ? ModRed(sz) : sz);   // dicke Maps/Mods rot markieren
        }
        if (c.StoredBytes >= 0) Row(Loc.Tr("Neu belegt", "Newly stored"), ModSize(c.StoredBytes) + Loc.Tr(" (alle Revisionen, ohne geteilte Dateien)", " (all revisions, without shared files)"));
        if (c.OwnerBytes >= 0) Row(Loc.Tr("Speicher Ersteller", "Creator storage"), ModQuotaFull(c.OwnerBytes) ? ModRed(ModQuotaText(c.OwnerBytes)) : ModQuotaText(c.OwnerBytes));
        Row(Loc.Tr("Downloads", "Downloads"), c.Downloads.ToString());
        // A CreatedAt of 0 hides the upload row, but the updated time is always shown.
        if (c.CreatedAt > 0) Row(Loc.Tr("Hochgeladen", "Uploaded"), DateTimeText(c.Created));
        Row(Loc.Tr("Geändert", "Updated"), DateTimeText(c.Updated));
        Row(Loc.Tr("Sichtbarkeit", "Visibility"), ModVisLabel(ModVisOf(c)));
        Row(Loc.Tr("Status", "Status"), ModStatusLabel(c.Status));
        Row(Loc.Tr("Offene Meldungen", "Open reports"), c.OpenReports.ToString());
        ry += 8;
        BoxEnd("modinfo", propsTop, ry);
        ry += Gap;

        // Aktionen.
        var actTop = ry;
        BoxBg("modacts", infoX, ry, infoW);
        var ax = infoX + 20;
        var aw = infoW - 40;
        ry += 16;
        Caps(new Rect(ax, ry, aw, 16), Loc.Tr("Aktionen", "Actions"));
        ry += 26;
        // Busy is true while any moderation request or inspection runs, not only one for this
        // item, and it disables the action buttons that check it.
        var busy = Moderation.BusyId.Length > 0 || ModInspect.Busy;
        var gone = c.Status == "removed";
        const float actGap = 12;
        // Three equal columns share two 12 px gaps. For example, aw = 400 gives floor(376 / 3) =
        // 125 px per button.
        var actW = Mathf.Floor((aw - actGap * 2) / 3);

        // Drei gleich breite Knöpfe je Reihe.
        var rx = ax;
        // This button toggles between make public and make private. It passes 0 open reports, so
        // the dialog adds no sentence about resolving reports.
        if (c.ModPrivate) { if (Button(new Rect(rx, ry, actW, 36), Loc.Tr("Wieder öffentlich", "Make public again"), Btn.Green, Icon.Eye, !busy && !gone)) Later(() => AskModVisibility(c.Kind, c.Id, c.Title, true, 0)); }
        else if (Button(new Rect(rx, ry, actW, 36), Loc.Tr("Privat stellen", "Make private"), Btn.Danger, Icon.User, !busy && !gone)) Later(() => AskModVisibility(c.Kind, c.Id, c.Title, false, 0));
        rx += actW + actGap;
        // Only maps get the editor button. For other kinds, the Public page button moves into the
        // second slot.
        if (c.Kind == "map")
        {
            if (Button(new Rect(rx, ry, actW, 36), Loc.Tr("Im Editor öffnen", "Open in editor"), Btn.Secondary, Icon.Wrench, !busy && !gone && CanInspect)) Later(() => StartModInspect(c.Id));
            rx += actW + actGap;
        }
        // The public page button is disabled only for removed content; a running request does not
        // block it.
        if (Button(new Rect(rx, ry, actW, 36), Loc.Tr("Öffentliche Seite", "Public page"), Btn.Secondary, Icon.Link, !gone)) Later(() => Application.OpenURL($"{OnlineConfig.HomeUrl}/app/{c.Kind}/{c.Id}"));
        ry += 46;

        rx = ax;
        // pending_review allows both Hide and Restore, so a pending item can be hidden or
        // approved.
        var canHide = c.Status == "active" || c.Status == "pending_review";
        var canRestore = c.Status == "hidden" || c.Status == "removed" || c.Status == "pending_review";
        if (Button(new Rect(rx, ry, actW, 36), Loc.Tr("Ausblenden", "Hide"), Btn.Danger, Icon.Eye, !busy && canHide)) Later(() => AskModAction(c, "hide"));
        rx += actW + actGap;
        // For pending_review, Restore sends "approve" instead of "restore".
        if (Button(new Rect(rx, ry, actW, 36), Loc.Tr("Wiederherstellen", "Restore"), Btn.Green, Icon.Rotate, !busy && canRestore)) Later(() => AskModAction(c, c.Status == "pending_review" ? "approve" : "restore"));
        rx += actW + actGap;
        if (Button(new Rect(rx, ry, actW, 36), Loc.Tr("Entfernen", "Remove"), Btn.Danger, Icon.Trash, !busy && !gone)) Later(() => AskModAction(c, "remove"));
        ry += 46;
        // Unlike the creator link above, this keeps the current tab and page and only sets the
        // owner filter and clears the search.
        if (Button(new Rect(ax, ry, Mathf.Min(aw, 320), 34), Loc.Tr("Alle Inhalte dieses Erstellers", "All content by this creator"), Btn.Ghost, Icon.User))
            Later(() => { _modDetailId = null; SetContentsOwner(c.Owner, c.OwnerName); _modQuery = ""; TouchContents(true); });
        ry += 34 + 8;

        // Inspection progress is shown only when the running inspection is for this item,
        // comparing Ids case-insensitively.
        if (ModInspect.State != ModInspect.Phase.Idle && string.Equals(ModInspect.Id, c.Id, StringComparison.OrdinalIgnoreCase)) ry = ModInspectStatus(ax, ry, aw);
        if (busy && string.Equals(Moderation.BusyId, c.Id, StringComparison.OrdinalIgnoreCase))
        {
            Label(new Rect(ax, ry, aw, 20), Loc.Tr("Wird ausgeführt …", "Working …"), St(F.Hand, 16, Ws.Accent)); ry += 24;
        }
        ry += 6;
        BoxEnd("modacts", actTop, ry);
        // The taller column decides the result, with a 10 px margin below the right column.
        return Mathf.Max(iy, ry + 10f);
    }

    /// <summary>Fortschritt des Editor-Öffnens.</summary>
    private float ModInspectStatus(float x, float y, float w)
    {
        // Idle and Done draw nothing and consume no height.
        if (ModInspect.State == ModInspect.Phase.Idle || ModInspect.State == ModInspect.Phase.Done) return y;
        if (ModInspect.State == ModInspect.Phase.Failed) return y + StatusRow(x, y, w, Ws.Red, Loc.Tr("„" + TerminalText.Esc(ModInspect.Title) + "“ nicht geöffnet: ", "“" + TerminalText.Esc(ModInspect.Title) + "” not opened: ") + TerminalText.Esc(ModInspect.ErrorDe));
        var job = ModInspect.Job;
        // The percentage appears only during the download phase when a job exists: a Fraction01 of
        // 0.376 shows " 38 %".
        var pct = ModInspect.State == ModInspect.Phase.Download && job != null ? $" {Mathf.RoundToInt(job.Fraction01 * 100)} %" : "";
        return y + StatusRow(x, y, w, Ws.Accent, Loc.Tr("„" + TerminalText.Esc(ModInspect.Title) + "“ im Editor öffnen: " + ModInspect.StepDe + pct, "Opening “" + TerminalText.Esc(ModInspect.Title) + "” in the editor: " + ModInspect.StepEn + pct));
    }

    // ---- Reiter „Inhalte“ ------------------------------------------------

    private float ModContentRow(Moderation.Item it, float x, float y, float w)
    {
        // The key is unique per kind and Id, so each row's box keeps its own measured height.
        var key = "modc:" + it.Kind + ":" + it.Id;
        var top = y;
        BoxBg(key, x, y, w, it.ModPrivate ? new Color(Ws.Red.r, Ws.Red.g, Ws.Red.b, 0.10f) : (Color?)null);
        if (it.ModPrivate) Fill(new Rect(x, y + 12, 4, 36), Ws.Red, 2);    // rote Kante für privat gestellte Inhalte
        var ix = x + 20;
        const float bw = 190, gap = 10;
        // Maps get two buttons, making the stack 190 * 2 + 10 = 390 px wide; other kinds get one
        // 190 px button.
        var actions = it.Kind == "map" ? 2 : 1;
        var stackW = bw * actions + gap * (actions - 1);
        // For w = 1200 with a map, the text width is 1200 - 40 - 390 - 16 = 754 px.
        var textW = w - 40 - stackW - 16;
        y += 14;
        var title = TerminalText.Esc(it.Title.Length > 0 ? it.Title : it.Id);
        // The title is capped at 60% of the text width, so the badges after it still have room.
        var tw = Mathf.Min(Measure(St(F.Title, 20, Ws.Text), title) + 4, textW * 0.6f);
        var tRect = new Rect(ix, y, tw, 28);
        var hot = Hot(tRect);
        Label(tRect, title, St(F.Title, 20, hot ? Ws.Accent : Ws.Text));
        if (hot) Fill(new Rect(tRect.x, tRect.yMax - 2, tRect.width, 1.5f), Ws.Accent);
        if (Click(tRect)) { var sel = it; Later(() => OpenModDetail(sel)); }
        var bx = ix + tw + 10;
        bx += Badge(bx, y + 5, KindWord(it.Kind).ToUpperInvariant(), Ws.Accent) + 6;
        // A status badge appears only for non-active items, so active rows stay uncluttered.
        if (it.Status != "active") bx += Badge(bx, y + 5, Loc.Tr(Moderation.StatusDe(it.Status), Moderation.StatusEn(it.Status)).ToUpperInvariant(), StatusColor(it.Status), true) + 6;
        if (it.ModPrivate) bx += Badge(bx, y + 5, Loc.Tr("VON MODERATION PRIVAT", "PRIVATE BY MODERATION"), Ws.Red, true) + 6;
        else if (it.Private) bx += Badge(bx, y + 5, Loc.Tr("PRIVAT", "PRIVATE"), Ws.Red) + 6;
        if (it.OpenReports > 0) bx += Badge(bx, y + 5, Loc.Tr($"{it.OpenReports} MELDUNG(EN)", $"{it.OpenReports} REPORT(S)"), Ws.Accent, true) + 6;
        y += 32;
        var author = TerminalText.Esc(it.OwnerName.Length > 0 ? it.OwnerName : it.Owner);
        // An unknown (negative) size leaves the segment out, and sizes at or above ModBigBytes are
        // marked red.
        var sizeTxt = it.Size < 0 ? "" : " · " + (it.Size >= ModBigBytes ? ModRed(ModSize(it.Size)) : ModSize(it.Size));
        Label(new Rect(ix, y, textW, 20), Loc.Tr($"von <b>{author}</b> · {TerminalText.Esc(it.Id)} · Rev. {it.Rev}{sizeTxt} · {it.Downloads} Downloads · geändert {DateTimeText(it.Updated)}", $"by <b>{author}</b> · {TerminalText.Esc(it.Id)} · rev {it.Rev}{sizeTxt} · {it.Downloads} downloads · updated {DateTimeText(it.Updated)}"), St(F.Body, 13, Ws.Muted));
        y += 24;
        if (it.ModPrivate)
        {
            var why = ModPrivateLine(it.ModPrivateAt, it.ModPrivateReason, it.ModPrivateBy);
            var wSt = St(F.Body, 12, Ws.Text, TextAnchor.UpperLeft, true);
            var wH = Height(wSt, why, textW);
            Label(new Rect(ix, y, textW, wH), why, wSt);
            y += wH + 4;
        }
        y += 8;
        // The buttons are right-aligned and start Gap below the row's top, independent of how tall
        // the text block grows.
        var actx = x + w - 20 - stackW;
        var rowTop = top + Gap;
        var busy = Moderation.BusyId.Length > 0 || ModInspect.Busy;
        var gone = it.Status == "removed";
        var it2 = it;
        if (it.ModPrivate)
        {
            if (Button(new Rect(actx, rowTop, bw, 36), Loc.Tr("Wieder öffentlich", "Make public again"), Btn.Green, Icon.Eye, !busy && !gone)) Later(() => AskModVisibility(it2.Kind, it2.Id, it2.Title, true, 0));
        }
        else if (Button(new Rect(actx, rowTop, bw, 36), Loc.Tr("Privat stellen", "Make private"), Btn.Danger, Icon.User, !busy && !gone)) Later(() => AskModVisibility(it2.Kind, it2.Id, it2.Title, false, it2.OpenReports));
        if (it.Kind == "map")
            if (Button(new Rect(actx + bw + gap, rowTop, bw, 36), Loc.Tr("Im Editor öffnen", "Open in editor"), Btn.Secondary, Icon.Wrench, !busy && !gone && CanInspect)) Later(() => StartModInspect(it2.Id));
        // Each row is at least tall enough for its buttons: rowTop plus 46.
        y = Mathf.Max(y, rowTop + 46);
        BoxEnd(key, top, y);
        // The method returns the row's height, not the next y.
        return y - top;
    }

    /// <summary>
    /// at is in Unix milliseconds and is shown in local time; 0 or less shows a dash.
    /// </summary>
    private static string ModPrivateLine(long at, string reason, string by)
    {
        var when = at > 0 ? DateTimeText(DateTimeOffset.FromUnixTimeMilliseconds(at).LocalDateTime) : "–";
        var who = "";
        if (!string.IsNullOrEmpty(by))
        {
            // A "mod:" prefix is stripped before display, so "mod:x" shows as "x".
            var b = TerminalText.Esc(by.StartsWith("mod:", StringComparison.Ordinal) ? by[4..] : by);
            who = Loc.Tr(" von " + b, " by " + b);
        }
        // The reason is wrapped in the quote marks that match the chosen language.
        var why = string.IsNullOrEmpty(reason) ? Loc.Tr("ohne Grund", "no reason given") : Loc.Tr("Grund: ", "Reason: ") + Loc.Tr("„", "“") + TerminalText.Esc(reason) + Loc.Tr("“", "”");
        return Loc.Tr($"Privat gestellt am {when}{who} – {why}. Wieder öffentlich wird es mit einer neuen Revision des Erstellers oder über „Wieder öffentlich“.",
            $"Made private on {when}{who} – {why}. It becomes public again with a new revision from the creator or via “Make public again”.");
    }

    /// <summary>
    /// Inspection needs the player at the airport or in the main menu, outside multiplayer, and
    /// with no ForgeLoad running.
    /// </summary>
    private static bool CanInspect => (InAirport || MainMenuLobby.InMainMenu) && !LobbyStart.Multiplayer && !ForgeLoad.Busy;

    /// <summary>Öffnet die Map im Editor, sofern das gerade möglich ist.</summary>
    private void StartModInspect(string mapId)
    {
        // The check is repeated because the deferred call can run after the state changed since
        // the button was drawn.
        if (!CanInspect) { Say(Loc.Tr("Im Editor öffnen geht nur allein am Flughafen oder im Hauptmenü (nicht in einer Mehrspieler-Lobby).", "Opening in the editor only works on your own at the airport or in the main menu (not in a multiplayer lobby)."), true); return; }
        Say(Loc.Tr("Lade „" + mapId + "“ für den Editor …", "Loading “" + mapId + "” for the editor …"), false);
        // The callback shows the outcome, styled as an error when ok is false.
        ModInspect.Open(mapId, (ok, de, en) => Say(Loc.Tr(de, en), !ok));
    }

    /// <summary>Bestätigung „Privat stellen?“ bzw. „Wieder öffentlich stellen?“.</summary>
    private void AskModVisibility(string kind, string contentId, string? title, bool toPublic, int openReports)
    {
        var what = string.IsNullOrEmpty(title) ? contentId : title;
        var kindDe = KindDe(kind);
        var kindEn = KindEn(kind);
        // The key is unique per direction, kind and Id. Only the private direction is styled as
        // dangerous.
        var dlg = new ConfirmDlg { Key = "mod:" + (toPublic ? "public" : "private") + ":" + kind + ":" + contentId, Danger = !toPublic };
        // dlg.Reason is read when OK is pressed, so it holds the text typed into the dialog.
        // Making an item public sends no reason.
        dlg.OnOk = _ => Moderation.Act(contentId, toPublic ? "public" : "private", toPublic ? null : dlg.Reason,
            (ok, de, en) => Say(Loc.Tr(de, en), !ok));
        if (toPublic)
        {
            dlg.OkIcon = Icon.Eye;
            dlg.TitleDe = kindDe + " wieder öffentlich stellen?";
            dlg.TitleEn = "Make " + kindEn + " public again?";
            dlg.BodyDe = $"„{what}“ ({contentId}) erscheint wieder in Liste und Suche, und der Ersteller kann die Sichtbarkeit wieder selbst ändern.";
            dlg.BodyEn = $"“{what}” ({contentId}) shows up in list and search again, and the creator can change its visibility on their own again.";
            dlg.OkDe = "Wieder öffentlich";
            dlg.OkEn = "Make public";
        }
        else
        {
            dlg.OkIcon = Icon.User;
            dlg.TitleDe = kindDe + " privat stellen?";
            dlg.TitleEn = "Make " + kindEn + " private?";
            dlg.BodyDe = $"„{what}“ ({contentId}) verschwindet aus Liste, Suche und Downloads anderer Spieler. Der Ersteller behält es und sieht den Grund. Diese Revision kann er nicht wieder öffentlich stellen – lädt er eine reparierte Revision hoch, ist sie wieder normal veröffentlicht." +
                          (openReports > 0 ? $" Die {openReports} offene(n) Meldung(en) gelten danach als erledigt." : "");
            dlg.BodyEn = $"“{what}” ({contentId}) disappears from other players’ list, search and downloads. The creator keeps it and sees the reason. They can’t make this revision public again – once they upload a fixed revision, it is published normally again." +
                          (openReports > 0 ? $" Its {openReports} open report(s) are then resolved." : "");
            dlg.OkDe = "Privat stellen";
            dlg.OkEn = "Make private";
            dlg.ReasonDe = "Grund für den Ersteller (optional), z. B. „Startet nicht – Spawn im Felsen“";
            dlg.ReasonEn = "Reason for the creator (optional), e.g. “Doesn’t start – spawn inside rock”";
        }
        AskConfirm(dlg);
    }

    /// <summary>Moderationsstatus und Aktionen auf der öffentlichen Seite.</summary>
    private float ModRemoteBox(float x, float y, float w, OnlineCatalog.Remote? r)
    {
        // Returning 0 lets the caller add no space when the box is hidden because there is no
        // item, online features are off, or moderation is locked.
        if (r == null || !OnlineConfig.IsEnabled || !Moderation.Unlocked) return 0f;
        var key = "modrem:" + r.Kind + ":" + r.Id;
        var top = y;
        BoxBg(key, x, y, w, new Color(Ws.Red.r, Ws.Red.g, Ws.Red.b, 0.08f));
        // The outline uses the height stored under this key from an earlier frame, and 80 px
        // before one exists.
        Stroke(new Rect(x, y, w, _boxH.TryGetValue(key, out var h0) ? h0 : 80f), new Color(Ws.Red.r, Ws.Red.g, Ws.Red.b, 0.35f), 1, 12);
        var ix = x + 20;
        var iw = w - 40;
        y += 16;
        IconAt(new Rect(ix, y + 1, 16, 16), Icon.Flag, Ws.Red);
        Caps(new Rect(ix + 24, y, iw - 24, 18), Loc.Tr("Moderation", "Moderation"), Ws.Red);
        y += 26;
        // An empty "by" is passed, so the public-page box shows no moderator name.
        var state = r.ModPrivate ? ModPrivateLine(r.ModPrivateAt, r.ModPrivateReason, "")
            : (r.Private ? Loc.Tr("Vom Ersteller privat gestellt.", "Made private by the creator.") : Loc.Tr("Öffentlich – jeder findet und lädt es.", "Public – anyone can find and download it."));
        var stSt = St(F.Body, 12, Ws.Text, TextAnchor.UpperLeft, true);
        var stH = Height(stSt, state, iw);
        Label(new Rect(ix, y, iw, stH), state, stSt);
        y += stH + 10;
        // Unlike the detail view, these buttons do not check for removed status.
        var actBusy = Moderation.BusyId.Length > 0 || ModInspect.Busy;
        if (r.ModPrivate)
        {
            if (Button(new Rect(ix, y, iw, 36), Loc.Tr("Wieder öffentlich", "Make public again"), Btn.Green, Icon.Eye, !actBusy)) Later(() => AskModVisibility(r.Kind, r.Id, r.Title, true, 0));
            y += 44;
        }
        else
        {
            if (Button(new Rect(ix, y, iw, 36), Loc.Tr("Privat stellen", "Make private"), Btn.Danger, Icon.User, !actBusy)) Later(() => AskModVisibility(r.Kind, r.Id, r.Title, false, 0));
            y += 44;
        }
        if (r.Kind == "map")
        {
            if (Button(new Rect(ix, y, iw, 36), Loc.Tr("Im Editor öffnen", "Open in editor"), Btn.Secondary, Icon.Wrench, !actBusy && CanInspect)) Later(() => StartModInspect(r.Id));
            y += 44;
            if (ModInspect.State != ModInspect.Phase.Idle && string.Equals(ModInspect.Id, r.Id, StringComparison.OrdinalIgnoreCase))
                y = ModInspectStatus(ix, y, iw);
        }
        y += 6;
        BoxEnd(key, top, y);
        // The result adds 16 px of spacing below the box.
        return (y - top) + 16;
    }

    /// <summary>
    /// A null query or listView leaves the current value unchanged; a null detailId leaves the
    /// detail selection as it is.
    /// </summary>
    internal void ShowModContentsForBridge(string? query, bool? listView, string? detailId)
    {
        ShowModerationForBridge(null);
        _modTab = ModTab.Contents;
        if (query != null) _modQuery = query;
        if (listView.HasValue) _modListView = listView.Value;
        if (detailId != null)
        {
            var found = Contents.FirstOrDefault(it => string.Equals(it.Id, detailId, StringComparison.OrdinalIgnoreCase));
            // An empty detailId closes the detail view, while a non-empty one stays selected even
            // if it is not loaded yet.
            _modDetailId = detailId.Length > 0 ? detailId : null;
            // A placeholder with the Id as its title is shown until a matching item appears in
            // Contents.
            _modDetail = found ?? (detailId.Length > 0 ? new Moderation.Item { Id = detailId, Title = detailId } : null);
        }
        // The contents list is reloaded so the new query and selection take effect.
        TouchContents(true);
    }
}
