/*
 * Drives the workshop panel's moderation actions and the notices a creator sees about their own
 * published content. A moderator action first builds a localised confirmation dialog; only its OK
 * handler sends the action through Moderation.Act, and the result text comes back through Say.
 * Reported ids can be opened at their detail page when the loaded catalogs contain them. For
 * creators, a moderation-private notice and a report summary are drawn as rounded boxes; each box
 * is filled before its content is laid out, so its height comes from _boxH under a per-box key.
 * The bridge entry points reset the panel into the moderation section before switching tab or
 * featured kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LorviNex.Online;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        // ---------------- moderation UI ----------------

        // Asks before acting, on the shared confirmation dialog with localised copy.
        private void AskModAction(Moderation.Group g, string action) => AskModAction(g.Kind, g.Id, g.Title, g.Status, g.Open, action);
        /// <summary>
        /// A Group supplies its Open count and an Item its OpenReports count; both overloads lead
        /// to the string-based version below.
        /// </summary>
        private void AskModAction(Moderation.Item it, string action) => AskModAction(it.Kind, it.Id, it.Title, it.Status, it.OpenReports, action);
        private void AskModAction(string kind, string contentId, string title, string status, int open, string action)
        {
            // An empty or null title falls back to the content id, so the dialog text always names
            // something.
            var name = string.IsNullOrEmpty(title) ? contentId : title;
            var de = KindDe(kind); var en = KindEn(kind);
            // Visibility changes use their own dialog and leave this method before a ConfirmDlg is
            // built.
            if (action == "private" || action == "public")
            {
                AskModVisibility(kind, contentId, title, action == "public", open);
                return;
            }
            // The note is added only when reports are open. For open = 2 the German body ends with
            // " Die 2 offene(n) Meldung(en) …"; for 0 both notes are empty strings.
            var openNote = open > 0
                ? $" Die {open} offene(n) Meldung(en) gelten danach als erledigt."
                : "";
            var openNoteEn = open > 0 ? $" Its {open} open report(s) are then resolved." : "";
            // The key joins action, kind and id, e.g. "mod:hide:map:abc", so each action on each
            // piece of content gets its own key.
            var dlg = new ConfirmDlg { Key = "mod:" + action + ":" + kind + ":" + contentId };
            // Only the id and the action string reach the server call; kind is used for the dialog
            // text alone.
            dlg.OnOk = _ => RunModAction(contentId, action);
            switch (action)
            {
                case "hide":
                    dlg.Danger = true; dlg.OkIcon = Icon.Eye;
                    dlg.TitleDe = $"{de} ausblenden?"; dlg.TitleEn = $"Hide {en}?";
                    dlg.BodyDe = $"„{name}“ ({contentId}) verschwindet aus Liste, Suche und Downloads, bis du es wiederherstellst. Der Ersteller sieht es weiter und sieht, dass es ausgeblendet ist." + openNote;
                    dlg.BodyEn = $"“{name}” ({contentId}) disappears from list, search and downloads until you restore it. The creator still sees it and sees that it is hidden." + openNoteEn;
                    dlg.OkDe = "Ausblenden"; dlg.OkEn = "Hide"; break;
                case "restore":
                // Approve reuses the restore dialog, but the lambda above captured the action, so
                // "approve" itself is what RunModAction sends.
                case "approve":
                    dlg.Danger = false; dlg.OkIcon = Icon.Rotate;
                    dlg.TitleDe = $"{de} wiederherstellen?"; dlg.TitleEn = $"Restore {en}?";
                    dlg.BodyDe = $"„{name}“ ({contentId}) ist danach wieder für alle sichtbar (Status jetzt: {Moderation.StatusDe(status)})." + openNote;
                    dlg.BodyEn = $"“{name}” ({contentId}) becomes visible to everyone again (status now: {Moderation.StatusEn(status)})." + openNoteEn;
                    dlg.OkDe = "Wiederherstellen"; dlg.OkEn = "Restore"; break;
                case "remove":
                    // Remove is the only case that sets TypeName, here to the content id.
                    dlg.Danger = true; dlg.OkIcon = Icon.Trash; dlg.TypeName = contentId;
                    dlg.TitleDe = $"{de} entfernen?"; dlg.TitleEn = $"Remove {en}?";
                    dlg.BodyDe = $"„{name}“ ({contentId}) wird aus dem Online-Workshop entfernt. Die Dateien fallen nach der Karenzzeit (7 Tage) weg – bis dahin lässt es sich noch wiederherstellen. Wer es schon geladen hat, behält seine Kopie." + openNote;
                    dlg.BodyEn = $"“{name}” ({contentId}) is removed from the online workshop. Its files are deleted after the grace period (7 days) – until then it can still be restored. Anyone who already downloaded it keeps their copy." + openNoteEn;
                    dlg.OkDe = "Entfernen"; dlg.OkEn = "Remove"; break;
                // Any action string not matched above lands here, not only dismiss_reports. This
                // body states the open count even when it is zero.
                default: // dismiss_reports
                    dlg.Danger = false; dlg.OkIcon = Icon.Check;
                    dlg.TitleDe = "Meldungen erledigen?"; dlg.TitleEn = "Resolve reports?";
                    dlg.BodyDe = $"Die {open} offene(n) Meldung(en) zu „{name}“ ({contentId}) werden als erledigt markiert. Der Inhalt bleibt, wie er ist ({Moderation.StatusDe(status)}).";
                    dlg.BodyEn = $"The {open} open report(s) about “{name}” ({contentId}) are marked as resolved. The content stays as it is ({Moderation.StatusEn(status)}).";
                    dlg.OkDe = "Erledigt"; dlg.OkEn = "Resolve"; break;
            }
            AskConfirm(dlg);
        }
        private void RunModAction(string contentId, string action)
        {
            // The third argument is passed as null. The callback's ok flag is inverted into Say's
            // second argument, so a failed action is shown flagged.
            Moderation.Act(contentId, action, null, (ok, de, en) =>
            {
                Say(Loc.Tr(de, en), !ok);
            });
        }
        private void OpenModContent(Moderation.Group g) => OpenModContent(g.Kind, g.Id, g.Status, g.Private);
        private void OpenModContent(string kind, string contentId, string status, bool isPrivate)
        {
            OnlineCatalog.Touch(kind);   // make sure a catalog is loaded before looking the id up
            // Ids are compared case-insensitively. Any kind other than asset or item, including
            // npc, is searched among the maps.
            if (kind == "asset")
            {
                var a = AssetsAll.FirstOrDefault(x => x.OnlineId.Equals(contentId, StringComparison.OrdinalIgnoreCase));
                if (a != null) { Go(Section.Assets, Page.Detail, asset: a); return; }
            }
            else if (kind == "item")
            {
                var it = ItemsAll.FirstOrDefault(x => x.OnlineId.Equals(contentId, StringComparison.OrdinalIgnoreCase));
                if (it != null) { Go(Section.Items, Page.Detail, item: it); return; }
            }
            else
            {
                var m = MapsAll.FirstOrDefault(x => x.OnlineId.Equals(contentId, StringComparison.OrdinalIgnoreCase));
                if (m != null) { Go(Section.Maps, Page.Detail, map: m); return; }
            }
            // Reached only when no catalog entry matched. Content that is active and not private
            // is expected to appear after loading, so the player is told to retry; otherwise the
            // message names the status and, if set, the private flag.
            Say(status == "active" && !isPrivate
                ? Loc.Tr($"„{contentId}“ ist gerade nicht im geladenen Katalog – gleich noch einmal versuchen.", $"“{contentId}” is not in the loaded catalog yet – try again in a moment.")
                : Loc.Tr($"„{contentId}“ hat keine öffentliche Seite ({Moderation.StatusDe(status)}{(isPrivate ? ", privat" : "")}).",
                         $"“{contentId}” has no public page ({Moderation.StatusEn(status)}{(isPrivate ? ", private" : "")})."), true);
        }
        /// <summary>Shows the signed-in creator what the online service holds for one of
        /// their published ids: how many reports are open and what happened to that content
        /// (auto-hidden, hidden/removed by moderation, …). Returns the new y.</summary>
        private float OwnerReportsHint(string kind, string onlineId, float x, float y, float w)
        {
            // With online features off or no id, nothing is drawn and y comes back unchanged.
            if (!OnlineConfig.IsEnabled || string.IsNullOrEmpty(onlineId)) return y;
            // The private notice moves y first, and the report box starts at whatever y it
            // returns.
            y = OwnerModPrivateHint(kind, onlineId, x, y, w);   // above, so it comes first
            Moderation.TouchMine();
            var own = Moderation.MineFor(kind, onlineId);
            // Content with zero reports, or no entry at all, draws no box.
            if (own == null || own.Total == 0) return y;   // nothing reported → nothing shown
            string bkey = "ownrep:" + kind + ":" + onlineId;
            float by0 = y;
            // Red wins when the content is auto-hidden, hidden or removed; otherwise the accent
            // colour marks open reports; otherwise muted. The same colour drives the fill (alpha
            // 0.12), stroke (0.45) and flag icon.
            Color col = own.AutoHidden || own.Status == "hidden" || own.Status == "removed" ? Ws.Red
                      : own.Open > 0 ? Ws.Accent : Ws.Muted;
            // The background is painted before the text is measured, so the height comes from
            // _boxH under this key, 60 when there is no entry yet. BoxEnd gets the same key with
            // the start and end y.
            float bh0 = _boxH.TryGetValue(bkey, out var m0) ? m0 : 60f;
            Fill(new Rect(x, y, w, bh0), new Color(col.r, col.g, col.b, 0.12f), 10f);
            Stroke(new Rect(x, y, w, bh0), new Color(col.r, col.g, col.b, 0.45f), 1f, 10f);
            // A 14 px inset on each side gives the text width: for w = 400, tw = 372.
            float tx = x + 14f, tw = w - 28f;
            y += 10f;
            IconAt(new Rect(tx, y + 2f, 16f, 16f), Icon.Flag, col);
            string head = own.Open > 0
                ? Loc.Tr($"Meldungen: {own.Open} offen", $"Reports: {own.Open} open")
                : Loc.Tr($"Meldungen: keine offenen ({own.Total} erledigt)", $"Reports: none open ({own.Total} resolved)");
            Label(new Rect(tx + 24f, y, tw - 24f, 20f), head, St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft, false, true));
            y += 24f;
            // Auto-hidden takes precedence over the hidden and removed statuses; only when none
            // applies is the anonymity note shown.
            string hint = own.AutoHidden
                ? Loc.Tr("Automatisch ausgeblendet: mehrere Spieler haben gemeldet. Niemand sonst sieht den Inhalt, bis die Moderation ihn prüft.",
                         "Hidden automatically: several players reported it. Nobody else sees it until moderation reviews it.")
                : own.Status == "hidden" ? Loc.Tr("Von der Moderation ausgeblendet.", "Hidden by moderation.")
                : own.Status == "removed" ? Loc.Tr("Von der Moderation entfernt.", "Removed by moderation.")
                : Loc.Tr("Wer gemeldet hat, bleibt anonym.", "Reporters stay anonymous.");
            var snote = St(F.Body, 12, own.AutoHidden ? Ws.Red : Ws.Muted, TextAnchor.UpperLeft, true);
            float hh = Height(snote, hint, tw);
            Label(new Rect(tx, y, tw, hh), hint, snote);
            y += hh + 6f;
            // Unresolved reports are listed before resolved ones, at most three in total. With 3
            // open and 2 resolved, only the open three appear.
            foreach (var rep in own.Reports.Where(r => !r.Resolved).Concat(own.Reports.Where(r => r.Resolved)).Take(3))
            {
                // Report text is cut to 160 characters and escaped before it goes between
                // language-specific quote marks, inside a line that already uses <b> markup.
                string line = Date(rep.Created) + " · <b>" + Loc.Tr(Moderation.ReasonDe(rep.Reason), Moderation.ReasonEn(rep.Reason)) + "</b>" +
                              (rep.Text.Length > 0 ? " · " + Loc.Tr("„", "“") + TerminalText.Esc(Clip(rep.Text, 160)) + Loc.Tr("“", "”") : "") +
                              (rep.Resolved ? Loc.Tr(" · erledigt", " · resolved") : "");
                var rs = St(F.Body, 12, rep.Resolved ? Ws.Muted : Ws.Text, TextAnchor.UpperLeft, true);
                float rhh = Height(rs, line, tw);
                Label(new Rect(tx, y, tw, rhh), line, rs);
                y += rhh + 3f;
            }
            // The overflow count uses all reports. For 5 reports, three lines are shown and "… 2
            // more" follows.
            if (own.Reports.Count > 3)
            {
                Label(new Rect(tx, y, tw, 16f), Loc.Tr($"… {own.Reports.Count - 3} weitere", $"… {own.Reports.Count - 3} more"), St(F.Body, 11, Ws.Muted, TextAnchor.MiddleLeft));
                y += Gap;
            }
            y += 8f;
            BoxEnd(bkey, by0, y);
            // The extra 10 px spaces whatever is drawn below the box.
            return y + 10f;
        }
        private float OwnerModPrivateHint(string kind, string onlineId, float x, float y, float w)
        {
            // Only ids found in the online catalog can carry this notice. LoadDetail is called
            // before ModPrivate is read.
            var rem = OnlineCatalog.Find(kind, onlineId);
            if (rem == null) return y;
            OnlineCatalog.LoadDetail(rem);
            if (!rem.ModPrivate) return y;
            string bkey = "ownmodpriv:" + kind + ":" + onlineId;
            float by0 = y;
            float bh0 = _boxH.TryGetValue(bkey, out var m0) ? m0 : 60f;
            Fill(new Rect(x, y, w, bh0), new Color(Ws.Red.r, Ws.Red.g, Ws.Red.b, 0.12f), 10f);
            Stroke(new Rect(x, y, w, bh0), new Color(Ws.Red.r, Ws.Red.g, Ws.Red.b, 0.45f), 1f, 10f);
            float tx = x + 14f, tw = w - 28f;
            y += 10f;
            IconAt(new Rect(tx, y + 2f, 16f, 16f), Icon.Flag, Ws.Red);
            Label(new Rect(tx + 24f, y, tw - 24f, 20f), Loc.Tr("Von der Moderation privat gestellt", "Made private by moderation"), St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft, false, true));
            y += 24f;
            // The quoted reason is prefixed only when one is set; the instruction to publish a new
            // revision is always shown.
            string hint = (rem.ModPrivateReason.Length > 0 ? Loc.Tr("Grund: ", "Reason: ") + Loc.Tr("„", "“") + TerminalText.Esc(rem.ModPrivateReason) + Loc.Tr("“", "”") + " " : "")
                        + Loc.Tr("Andere Spieler finden und laden diese Revision nicht mehr. Behebe das Problem und veröffentliche eine neue Revision – dann ist sie wieder für alle sichtbar.",
                                 "Other players can no longer find or download this revision. Fix the problem and publish a new revision – then it’s visible to everyone again.");
            var snote = St(F.Body, 12, Ws.Text, TextAnchor.UpperLeft, true);
            float hh = Height(snote, hint, tw);
            Label(new Rect(tx, y, tw, hh), hint, snote);
            y += hh + 10f;
            BoxEnd(bkey, by0, y);
            return y + 10f;
        }

        internal void ShowStatsForBridge()
        {
            // The reset must come first; it does not touch _modTab, so the Stats tab set
            // afterwards stays in effect.
            ShowModerationForBridge();
            _modTab = ModTab.Stats;
            ModStats.Refresh();
        }

        internal void ShowFeaturedForBridge(string kind)
        {
            // Same order as for stats: reset first, then the featured tab, the kind it edits, and
            // a refresh.
            ShowModerationForBridge();
            _modTab = ModTab.Featured;
            _mfKind = kind;
            FeaturedMod.Refresh();
        }

        /// <summary>Opens the panel straight into the moderation section, with no history and
        /// no selection; optionally sets the moderation list's show-all filter.</summary>
        internal void ShowModerationForBridge(bool? all = null)
        {
            // A closed panel is opened in its current mode. History, selection, search and scroll
            // are cleared after that, so no earlier page survives.
            if (!_open) Open(_mode);
            _history.Clear();
            _lobbyOnly = false;
            _section = Section.Mod;
            _page = Page.Home;
            _map = null; _asset = null; _item = null;
            _search = "";
            _scroll = Vector2.zero;
            // Null leaves the show-all filter as it was; true or false sets it.
            if (all.HasValue) Moderation.SetShowAll(all.Value);
            // Setting keyboardControl to 0 takes keyboard focus away from any text field.
            GUIUtility.keyboardControl = 0;
        }
        /// <summary>Opens the moderation confirmation for one content id from the report list and
        /// returns the key of the dialog that is now pending.</summary>
        internal string ModConfirmForBridge(string contentId, string action)
        {
            // visibility changes have their own confirmation
            if (action == "private" || action == "public") return ModVisibilityConfirmForBridge(contentId, action == "public");
            // Matches ids case-insensitively against the loaded report groups. An id that is not
            // listed throws InvalidOperationException with a German message.
            var g = Moderation.Groups.FirstOrDefault(x => string.Equals(x.Id, contentId, StringComparison.OrdinalIgnoreCase))
                 ?? throw new InvalidOperationException("Inhalt nicht in der Meldungsliste: " + contentId);
            AskModAction(g, action);
            // ConfirmKey is read only after AskModAction has set up the dialog.
            return ConfirmKey;
        }

        /// <summary>
        /// Every kind other than asset, item and npc is labelled as maps.
        /// </summary>
        private static string MfKindLabel(string k)
            => k == "asset" ? Loc.Tr("3D-Assets", "3D assets") : k == "item" ? Loc.Tr("Items", "Items") : k == "npc" ? Loc.Tr("NPCs", "NPCs") : Loc.Tr("Karten", "Maps");
        /// <summary>
        /// Returns the explanation of automatic featuring for each kind; unknown kinds get the NPC
        /// text.
        /// </summary>
        private static string MfAutoRule(string k)
            => k == "map" ? Loc.Tr("Automatisch: bis zu 6 Karten mit Titelbild und Beschreibung (mind. 20 Zeichen), ohne „test“ im Namen; sortiert nach Bewertung (Sterne, gewichtet nach Stimmen), dann veröffentlichte vor lokalen, dann zuletzt geändert. Achtung: Jeder Spieler sieht dabei auch seine eigenen lokalen Karten.", "Automatic: up to 6 maps with a cover image and a description (20+ characters), without “test” in the name; sorted by rating (stars weighted by votes), then published before local, then last changed. Note: every player also sees their own local maps there.")
               : k == "asset" ? Loc.Tr("Automatisch: die 5 bestbewerteten 3D-Assets, deren Modell auf dem Rechner liegt (eigene oder abonnierte).", "Automatic: the 5 best-rated 3D assets whose model is on the computer (own or subscribed).")
               : k == "item" ? Loc.Tr("Automatisch: die 5 bestbewerteten Items mit ladbarem Modell, das auf dem Rechner liegt.", "Automatic: the 5 best-rated items with a loadable model on the computer.")
               : Loc.Tr("Automatisch: die 6 bestbewerteten NPC-Pakete.", "Automatic: the 6 best-rated NPC packs.");

        /// <summary>
        /// Null texts become empty strings, and a failed result sets the error flag.
        /// </summary>
        private void MfSay(bool ok, string de, string en) { _mfMsgDe = de ?? ""; _mfMsgEn = en ?? ""; _mfMsgError = !ok; }
        private void MfSave(string mode, List<string> ids)
        {
            FeaturedMod.Save(_mfKind, mode, ids, (ok, de, en) => MfSay(ok, de, en));
        }
    }
}
