/*
 * Confirmation dialogs for the workshop terminal, and the online management and deletion actions
 * that go through them. Each Ask method builds a ConfirmDlg and stores it through AskConfirm in
 * the single shared _confirm field. DrawConfirm paints that dialog on every GUI pass, and OK runs
 * its OnOk callback. The callback starts a Run method under OnlineRunner, whose completion reports
 * through Say and refreshes cached state. ConfirmForBridge drives the same dialogs from the
 * control interface without drawing them, and the file also holds small mode flags, the cached
 * sub-tab list and the component's Awake/OnDestroy wiring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using LorviNex.Online;

namespace LorviNex.Airport
{
    /// <summary>
    /// Das Workshop-Terminal: Maps, 3D-Assets und Items entdecken, installieren, melden und abspielen.
    /// </summary>
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it stays null until a panel component has woken.
        /// </summary>
        internal static WorkshopPanel Instance { get; private set; }
        /// <summary>
        /// False when no panel exists, so static callers need no null check of their own.
        /// </summary>
        internal static bool IsOpen => Instance != null && Instance._open;

        /// <summary>Schlüssel des offenen Bestätigungsdialogs, "" sonst. Für die Steuer-Schnittstelle.</summary>
        internal string ConfirmKey => _confirm?.Key ?? "";

        /// <summary>Zeigt den Bestätigungsdialog anstelle der Aktion.</summary>
        private void AskConfirm(ConfirmDlg d)
        {
            // Only one dialog exists at a time, so a new request replaces any dialog already open,
            // along with its typed text and option.
            _confirm = d;
            // Clears keyboard focus so a text field behind the overlay does not keep receiving
            // keystrokes while the dialog is shown.
            GUIUtility.keyboardControl = 0;
            Plugin.Trace($"[Forge] Workshop: Bestätigung angezeigt ({d.Key}).");
        }

        /// <summary>Escape (Spiel oder Brücke) schließt einen offenen Bestätigungsdialog.</summary>
        private bool ConfirmEscape()
        {
            // Returns whether the escape was consumed, so the caller handles escape itself only
            // when no dialog was open.
            if (_confirm == null) return false;
            // Closing discards the dialog without calling OnOk; cancelling never runs the action.
            _confirm = null;
            GUIUtility.keyboardControl = 0;
            return true;
        }

        /// <summary>Der Bestätigungsdialog über dem Terminal: klar, zweispaltig-ruhig, mit expliziten Schaltern.</summary>
        private void DrawConfirm(Rect win)
        {
            var d = _confirm;
            if (d == null) return;
            // Marks that overlay drawing is in progress, and the finally block resets it even if
            // drawing throws.
            _inOverlay = true;
            try
            {
                // Dims the whole terminal window so the dialog reads as modal.
                Fill(new Rect(0, 0, win.width, win.height), new Color(0f, 0f, 0f, 0.55f), 16f);
                // The box is at most 620 wide and keeps 40 on each side; px is the text width
                // after 28 padding per side. For example, a 1000-wide window gives w = 620 and px
                // = 564, and a 500-wide window gives w = 420 and px = 364.
                float w = Mathf.Min(620f, win.width - 80f), px = w - 56f;
                var title = St(F.Title, 24, Ws.Text, TextAnchor.UpperLeft, true);
                var body = St(F.Body, 14, Ws.Text, TextAnchor.UpperLeft, true);
                string t = Loc.Tr(d.TitleDe, d.TitleEn), b = Loc.Tr(d.BodyDe, d.BodyEn);
                // Title and body heights are measured at the same px width they are drawn at, so
                // wrapped text fits the computed box.
                float hT = Height(title, t, px), hB = Height(body, b, px);
                // Box height adds the padding, title, body and gap, plus 42 for an option chip, 42
                // for a reason field, 22 + 42 for the type-to-confirm label and field, and 60 for
                // the buttons with bottom padding. Each optional block appears only when its
                // German text or TypeName is non-null.
                float h = 28 + hT + 12 + hB + Gap + (d.OptDe != null ? 42 : 0) + (d.ReasonDe != null ? 42 : 0)
                        + (d.TypeName != null ? 22 + 42 : 0) + 60;
                // Centred horizontally and placed at 42 % of the free vertical space, never closer
                // than 20 to the top. For example, with window height 700 and h = 300 the top is
                // 168.
                var box = new Rect(Mathf.Round((win.width - w) * 0.5f), Mathf.Round(Mathf.Max(20f, (win.height - h) * 0.42f)), w, h);
                Shadow(box, 14, 2, 6);
                Fill(box, Ws.Panel, 14f);
                // Dangerous actions get a red outline at 0.8 alpha, and other actions get the
                // normal line colour.
                Stroke(box, d.Danger ? new Color(Ws.Red.r, Ws.Red.g, Ws.Red.b, 0.8f) : Ws.Line, 1.5f, 14f);
                float x = box.x + 28, y = box.y + 28;
                Label(new Rect(x, y, px, hT), t, title); y += hT + 12;
                Label(new Rect(x, y, px, hB), b, body); y += hB + Gap;
                if (d.OptDe != null)
                {
                    // Clicking the chip toggles d.Opt, and the check icon shows only while the
                    // option is on.
                    if (Chip(new Rect(x, y, px, 32), Loc.Tr(d.OptDe, d.OptEn), d.Opt, icon: d.Opt ? Icon.Check : Icon.None)) d.Opt = !d.Opt;
                    y += 42;
                }
                if (d.ReasonDe != null)
                {
                    d.Reason = Field(new Rect(x, y, px, 34), d.Reason, "pmf_confirm_reason", Loc.Tr(d.ReasonDe, d.ReasonEn), Icon.None);
                    // The reason text is capped at 500 characters on every pass, so pasted text
                    // longer than that is cut.
                    if (d.Reason.Length > 500) d.Reason = d.Reason.Substring(0, 500);
                    y += 42;
                }
                bool okOk = true;
                if (d.TypeName != null)
                {
                    Label(new Rect(x, y, px, 20), Loc.Tr($"Zum Bestätigen „{TerminalText.Esc(d.TypeName)}“ eintippen:", $"Type “{TerminalText.Esc(d.TypeName)}” to confirm:"),
                        St(F.Body, 13, Ws.Muted, TextAnchor.MiddleLeft, false));
                    y += 22;
                    d.Typed = Field(new Rect(x, y, px, 34), d.Typed, "pmf_confirm_type", d.TypeName);
                    y += 42;
                    // The OK button is enabled only when the typed text matches TypeName after
                    // trimming and ignoring case. For example, " My-Map" matches "my-map", while
                    // an empty field does not.
                    okOk = string.Equals((d.Typed ?? "").Trim(), d.TypeName.Trim(), StringComparison.OrdinalIgnoreCase);
                }
                // Two equal buttons share px with a 12 gap; px = 564 gives bw = 276.
                float bw = (px - 12) * 0.5f;
                if (Button(new Rect(x, y, bw, 42), Loc.Tr("Abbrechen", "Cancel"), Btn.Ghost, Icon.Cross))
                    Later(() => _confirm = null);
                if (Button(new Rect(x + bw + 12, y, bw, 42), Loc.Tr(d.OkDe, d.OkEn), d.Danger ? Btn.Danger : Btn.Primary, d.OkIcon, okOk, 15, true))
                {
                    // Captures this dialog so the deferred callback can tell whether it is still
                    // the open one.
                    var dlg = d;
                    Later(() =>
                    {
                        // If the dialog was closed or replaced before the callback runs, the stale
                        // confirmation is dropped and its action never runs.
                        if (_confirm != dlg) return;
                        _confirm = null;
                        GUIUtility.keyboardControl = 0;
                        // The option value is logged only for dialogs that offer an option.
                        Plugin.Log.LogInfo($"[Forge] Workshop: bestätigt ({dlg.Key}{(dlg.OptDe != null ? ", Option=" + dlg.Opt : "")}).");
                        // OnOk receives the option state; dialogs without an option pass their
                        // default, which is false unless set.
                        dlg.OnOk?.Invoke(dlg.Opt);
                    });
                }
            }
            finally { _inOverlay = false; }
        }

        // ------------------------------------------------------------- Online

        /// <summary>Deutsches Wort für eine Online-Kind-Kennung (Bestätigungs-Texte).</summary>
        private static string KindDe(string kind) => kind == "asset" ? "3D-Asset" : kind == "item" ? "Item" : kind == "npc" ? "NPC" : "Karte";
        /// <summary>Englisches Wort für eine Online-Kind-Kennung (Bestätigungs-Texte).</summary>
        private static string KindEn(string kind) => kind == "asset" ? "3D asset" : kind == "item" ? "item" : kind == "npc" ? "NPC" : "map";

        /// <summary>Einträge verwalten, die schon online stehen: dauerhaft entfernen, Sichtbarkeit wechseln.</summary>
        private float OnlineManageButtons(string kind, string dir, OnlineLink link, string title, float x, float y, float w)
        {
            // Nothing is drawn for entries without an online link, and y comes back unchanged.
            if (link == null) return y;
            // Layout returns the next free y: the reports hint, a 12-high divider, then two
            // 36-high buttons that each advance 44.
            y = OwnerReportsHint(kind, link.Id, x, y, w);
            Fill(new Rect(x, y, w, 1), Ws.LineSoft, 0); y += 12;
            // Any running content-management call, or a running map publish, disables both
            // buttons, so only one online change is in flight at a time.
            bool busy = ContentManage.Busy || (MapPublisher.Current != null && MapPublisher.Current.Running);
            // The "Updating" label appears only on the entry whose id matches the busy operation;
            // other entries just show disabled buttons.
            string visLabel = ContentManage.Busy && string.Equals(ContentManage.BusyId, link.Id, StringComparison.OrdinalIgnoreCase)
                ? Loc.Tr("Wird geändert …", "Updating …")
                : link.Private ? Loc.Tr("Öffentlich stellen", "Make public") : Loc.Tr("Privat stellen", "Make private");
            // Vom Moderator privat gestellt: erst eine neue Revision macht den Eintrag wieder öffentlich, daher kein Schalter.
            var rec = OnlineCatalog.Find(kind, link.Id);
            // A missing catalog record counts as not moderator-private.
            bool modPrivate = rec?.ModPrivate == true;
            if (modPrivate) visLabel = Loc.Tr("Öffentlich erst mit neuer Revision", "Public again with a new revision");
            // The icon shows the target state: Users when a private entry would become public,
            // Lock otherwise.
            if (Button(new Rect(x, y, w, 36), visLabel, Btn.Secondary, icon: link.Private ? Icon.Users : Icon.Lock, enabled: !busy && !modPrivate))
            {
                // Copies the values into locals so the deferred call uses exactly the values seen
                // when the button was clicked.
                string k = kind, id = link.Id, d = dir, t = title; bool toPublic = link.Private;
                Later(() => AskVisibility(k, id, d, t, toPublic));
            }
            y += 44;
            if (Button(new Rect(x, y, w, 36), Loc.Tr("Aus dem Online-Workshop entfernen", "Remove from online workshop"), Btn.Ghost, icon: Icon.Trash, enabled: !busy))
            {
                string k = kind, id = link.Id, d = dir, t = title;
                Later(() => AskUnpublish(k, id, d, t));
            }
            y += 44;
            return y;
        }

        /// <summary>Fragt nach, ob ein Online-Eintrag öffentlich oder privat gestellt wird.</summary>
        private void AskVisibility(string kind, string id, string dir, string title, bool toPublic)
        {
            string kDe = KindDe(kind), kEn = KindEn(kind);
            // German pronoun for the body text: "sie" for maps, "es" for every other kind.
            string sie = kind == "map" ? "sie" : "es";
            AskConfirm(new ConfirmDlg
            {
                Key = (toPublic ? "public:" : "private:") + kind + ":" + id,
                Danger = false, OkIcon = toPublic ? Icon.Users : Icon.Lock,
                TitleDe = toPublic ? $"{kDe} öffentlich stellen?" : $"{kDe} privat stellen?",
                TitleEn = toPublic ? $"Make {kEn} public?" : $"Make {kEn} private?",
                BodyDe = toPublic
                    ? $"„{title}“ ({id}) erscheint in Liste und Suche des Online-Workshops – jeder kann {sie} finden und herunterladen. Der Server prüft dabei, ob der Inhalt öffentlich sein darf."
                    : $"„{title}“ ({id}) verschwindet aus Liste und Suche. In deinen privaten Lobbys bleibt {sie} spielbar, und wer {sie} schon geladen hat, behält seine Kopie.",
                BodyEn = toPublic
                    ? $"“{title}” ({id}) will show up in the online workshop’s list and search – anyone can find and download it. The server checks whether the content may be public."
                    : $"“{title}” ({id}) disappears from list and search. It stays playable in your private lobbies, and anyone who already downloaded it keeps their copy.",
                OkDe = toPublic ? "Öffentlich stellen" : "Privat stellen",
                OkEn = toPublic ? "Make public" : "Make private",
                OnOk = _ => RunVisibility(kind, id, dir, toPublic ? "public" : "unlisted"),
            });
        }

        private void RunVisibility(string kind, string id, string dir, string visibility)
        {
            // On error, the short German or English description is shown and nothing is refreshed;
            // on success, the local state is reloaded before the message is shown.
            OnlineRunner.Run(ContentManage.SetVisibility(kind, id, dir, visibility, (err, _) =>
            {
                if (err != null) { PmfApi.Describe(err, out string shortDe, out string shortEn); Say(Loc.Tr("Sichtbarkeit nicht geändert: " + shortDe, "Visibility not changed: " + shortEn), true); return; }
                RefreshAfterManage(kind, dir);
                // The success message is chosen by the visibility string, so anything other than
                // "unlisted" is reported as public.
                Say(visibility == "unlisted" ? Loc.Tr($"„{id}“ ist jetzt privat.", $"“{id}” is private now.")
                                             : Loc.Tr($"„{id}“ ist jetzt öffentlich.", $"“{id}” is public now."));
            }));
        }

        /// <summary>Fragt nach, ob ein Online-Eintrag komplett aus dem Workshop genommen wird.</summary>
        private void AskUnpublish(string kind, string id, string dir, string title)
        {
            string kDe = KindDe(kind), kEn = KindEn(kind);
            string sie = kind == "map" ? "sie" : "es";
            AskConfirm(new ConfirmDlg
            {
                Key = "unpublish:" + kind + ":" + id, OkIcon = Icon.Trash,
                TitleDe = $"{kDe} online entfernen?", TitleEn = $"Remove {kEn} online?",
                BodyDe = $"„{title}“ ({id}) verschwindet aus dem Online-Workshop: Andere können {sie} nicht mehr finden oder herunterladen; wer {sie} schon geladen hat, behält seine Kopie. Deine lokale Fassung bleibt. Veröffentlichst du später erneut, entsteht ein neuer Eintrag (die ID „{id}“ ist dann vergeben, er bekommt z. B. „{id}-2“).",
                BodyEn = $"“{title}” ({id}) disappears from the online workshop: others can no longer find or download it; anyone who already has it keeps their copy. Your local version stays. If you publish again later, a new entry is created (the ID “{id}” stays taken, it gets e.g. “{id}-2”).",
                OkDe = "Online entfernen", OkEn = "Remove online",
                OnOk = _ => RunUnpublish(kind, id, dir),
            });
        }

        /// <summary>Nimmt einen Eintrag aus dem Online-Workshop und meldet das Ergebnis.</summary>
        private void RunUnpublish(string kind, string id, string dir)
        {
            // Failure leaves local state untouched. Success refreshes it, so the detail page no
            // longer shows the entry as online.
            OnlineRunner.Run(ContentManage.Unpublish(kind, id, dir, err =>
            {
                if (err != null) { PmfApi.Describe(err, out string shortDe, out string shortEn); Say(Loc.Tr("Nicht entfernt: " + shortDe, "Not removed: " + shortEn), true); return; }
                RefreshAfterManage(kind, dir);
                Say(Loc.Tr($"„{id}“ ist aus dem Online-Workshop entfernt – lokal bleibt alles.", $"“{id}” was removed from the online workshop – everything stays locally."));
            }));
        }

        /// <summary>Liest den Eintragszustand von der Festplatte neu, damit Workshop und Detailseite den frischen Stand zeigen.</summary>
        private void RefreshAfterManage(string kind, string dir)
        {
            // For assets, items and other non-map kinds, only the publisher's cached state for
            // that folder is dropped.
            if (kind != "map") { ContentPublisher.Forget(dir); return; }
            // The library reload produces new entry objects, so the open map is found again by Id.
            // If it no longer exists, the old object is kept.
            string keepId = _map?.Id;
            WorkshopLibrary.Reload();
            if (keepId != null && _map != null) _map = WorkshopLibrary.Entries.FirstOrDefault(m => m.Id == keepId) ?? _map;
        }

        // ============================= Meine Karten: Löschen =========================

        /// <summary>Fragt das Löschen einer Karte: Papierkorb, oder (eigen + online) auch der Eintrag im Online-Workshop.</summary>
        private void AskDeleteMap(WorkshopLibrary.Entry e)
        {
            if (e == null) return;
            // A non-null result carries a German and English reason why the map cannot be deleted,
            // such as being in use; no dialog opens then.
            var blocked = WorkshopDelete.MapInUse(e);
            if (blocked != null) { Say(Loc.Tr("Nicht gelöscht: " + blocked.Value.de, "Not deleted: " + blocked.Value.en), true); return; }
            // Downloaded maps are never treated as linked, so their dialog never offers online
            // removal.
            var link = e.Downloaded ? null : e.Online;
            var entry = e;
            if (e.Downloaded)
            {
                // The download dialog needs no typed name and always passes downloaded = true and
                // alsoOnline = false.
                AskConfirm(new ConfirmDlg
                {
                    Key = "delete:map:" + e.Id, OkIcon = Icon.Trash,
                    TitleDe = "Download entfernen?", TitleEn = "Remove download?",
                    BodyDe = $"Deine heruntergeladene Kopie von „{e.Title}“ kommt in den Papierkorb (maps/_workshop/_papierkorb/_net). Online bleibt sie – du kannst sie jederzeit neu laden.",
                    BodyEn = $"Your downloaded copy of “{e.Title}” goes to the trash (maps/_workshop/_papierkorb/_net). It stays online – you can download it again any time.",
                    OkDe = "Download entfernen", OkEn = "Remove download",
                    OnOk = _ => RunDelete("map", entry.Dir, true, false, () => WorkshopDelete.LocalMap(entry), entry.Title, () => _map = null),
                });
            }
            else
            {
                // Own maps require typing the map Id to enable OK. The "also remove online" option
                // appears only when the map is published, and it starts switched on.
                AskConfirm(new ConfirmDlg
                {
                    Key = "delete:map:" + e.Id, OkIcon = Icon.Trash,
                    TitleDe = "Karte löschen?", TitleEn = "Delete map?",
                    BodyDe = $"„{e.Title}“ kommt in den Papierkorb (maps/_workshop/_papierkorb/_karten/{e.Id}) und lässt sich von dort wiederherstellen." + (link != null ? $" Sie ist online als „{link.Id}“ veröffentlicht." : ""),
                    BodyEn = $"“{e.Title}” goes to the trash (maps/_workshop/_papierkorb/_karten/{e.Id}) and can be restored from there." + (link != null ? $" It is published online as “{link.Id}”." : ""),
                    TypeName = e.Id,
                    OptDe = link != null ? "Auch aus dem Online-Workshop entfernen" : null,
                    OptEn = link != null ? "Also remove it from the online workshop" : null,
                    Opt = link != null, OkDe = "Karte löschen", OkEn = "Delete map",
                    OnOk = alsoOnline => RunDelete("map", entry.Dir, false, alsoOnline, () => WorkshopDelete.LocalMap(entry), entry.Title, () => _map = null),
                });
            }
        }

        /// <summary>Fragt das Löschen eines 3D-Assets: ein eigenes kommt in den Papierkorb, ein Download wird entfernt.</summary>
        private void AskDeleteAsset(WorkshopAssets.Item a)
        {
            if (a == null) return;
            bool dl = a.Downloaded;
            // Only own assets are looked up for an online link; downloaded ones get null and so
            // never get the online option.
            var link = dl ? null : ContentPublisher.State("asset", a.Dir, out _);
            // The trash location shown to the user depends on origin: downloads under
            // _workshop/_papierkorb/_net, own assets under _workshop/_papierkorb.
            AskDeleteContent("asset", a.Id, a.Title, dl, link, dl ? "_workshop/_papierkorb/_net" : "_workshop/_papierkorb",
                alsoOnline => RunDelete("asset", a.Dir, dl, alsoOnline, () => WorkshopDelete.LocalAsset(a), a.Title, () => _asset = null));
        }

        /// <summary>Fragt das Löschen eines Items: ein eigenes kommt in den Papierkorb, ein Download wird entfernt.</summary>
        private void AskDeleteItem(WorkshopItems.Entry e)
        {
            if (e == null) return;
            bool dl = e.Downloaded;
            var link = dl ? null : ContentPublisher.State("item", e.Dir, out _);
            AskDeleteContent("item", e.Id, e.Title, dl, link, dl ? "_workshop/_papierkorb/_net" : "_workshop/_papierkorb/_items",
                alsoOnline => RunDelete("item", e.Dir, dl, alsoOnline, () => WorkshopDelete.LocalItem(e), e.Title, () => _item = null));
        }

        /// <summary>
        /// Shared dialog builder for assets and items. The ok callback receives the option state as
        /// alsoOnline and is used as OnOk in both branches.
        /// </summary>
        private void AskDeleteContent(string kind, string id, string title, bool downloaded, OnlineLink link,
                                      string trash, Action<bool> ok)
        {
            string kDe = KindDe(kind), kEn = KindEn(kind);
            if (downloaded)
            {
                AskConfirm(new ConfirmDlg
                {
                    Key = "delete:" + kind + ":" + id, OkIcon = Icon.Trash,
                    TitleDe = "Download entfernen?", TitleEn = "Remove download?",
                    BodyDe = $"Deine heruntergeladene Kopie von „{title}“ kommt in den Papierkorb ({trash}). Online bleibt sie – du kannst sie jederzeit neu laden. Karten, die sie noch benutzen, verhindern das Entfernen.",
                    BodyEn = $"Your downloaded copy of “{title}” goes to the trash ({trash}). It stays online – you can download it again any time. Maps that still use it prevent the removal.",
                    OkDe = "Download entfernen", OkEn = "Remove download", OnOk = ok,
                });
            }
            else
            {
                // Own content needs its id typed to confirm. Like maps, the online option exists
                // only with a link and defaults to on.
                AskConfirm(new ConfirmDlg
                {
                    Key = "delete:" + kind + ":" + id, OkIcon = Icon.Trash,
                    TitleDe = $"{kDe} löschen?", TitleEn = $"Delete {kEn}?",
                    BodyDe = $"„{title}“ kommt in den Papierkorb ({trash}) und lässt sich von dort wiederherstellen. Karten, die es schon enthalten, behalten ihre eigene Kopie." + (link != null ? $" Es ist online als „{link.Id}“ veröffentlicht." : ""),
                    BodyEn = $"“{title}” goes to the trash ({trash}) and can be restored from there. Maps that already contain it keep their own copy." + (link != null ? $" It is published online as “{link.Id}”." : ""),
                    TypeName = id,
                    OptDe = link != null ? "Auch aus dem Online-Workshop entfernen" : null,
                    OptEn = link != null ? "Also remove it from the online workshop" : null,
                    Opt = link != null,
                    OkDe = kDe + " löschen", OkEn = "Delete " + kEn, OnOk = ok,
                });
            }
        }

        /// <summary>Führt die Löschung aus: der Eintrag wandert in den Papierkorb, auf Wunsch wird auch der Online-Eintrag entfernt.</summary>
        private void RunDelete(string kind, string dir, bool downloaded, bool alsoOnline, Func<WorkshopDelete.Outcome> local,
                               string title, Action closeDetail)
        {
            // WorkshopDelete.Run performs the local step through the local delegate and optionally
            // unpublishes; its outcome is reported back in o.
            OnlineRunner.Run(WorkshopDelete.Run(kind, dir, downloaded, alsoOnline, local, o =>
            {
                // Even on failure the online entry may already be gone, so state is refreshed when
                // o.Unpublished is set, keeping the detail page consistent.
                if (!o.Ok) { Say(Loc.Tr(o.De, o.En), true); if (o.Unpublished) RefreshAfterManage(kind, dir); return; }
                // After success the deleted entry's detail selection is cleared and the view
                // returns to Home with empty history and top scroll, so no back step leads to the
                // removed entry.
                closeDetail?.Invoke();
                _page = Page.Home; _history.Clear(); _scroll = Vector2.zero;
                string also = o.Unpublished ? Loc.Tr(" Online entfernt.", " Removed online.") : "";
                // Because + binds tighter than the conditional, the "removed online" suffix is
                // appended only to the deleted message, never to the download message.
                Say(downloaded ? Loc.Tr($"Download „{title}“ entfernt (Papierkorb).", $"Download “{title}” removed (trash).")
                               : Loc.Tr($"„{title}“ gelöscht (Papierkorb).", $"“{title}” deleted (trash).") + also);
            }));
        }
        /// <summary>Nach einer Löschung über die Steuer-Schnittstelle: zeigt die offene Detailansicht auf den entfernten Ordner, springt die Ansicht auf die Übersicht.</summary>
        internal void DropDetailForBridge(string dir)
        {
            // Folders are compared ignoring case and trailing slashes or backslashes, so "maps/x/"
            // matches "maps/x". An empty or null detail folder never matches.
            bool Same(string d) => !string.IsNullOrEmpty(d) && string.Equals(d.TrimEnd('\\', '/'), (dir ?? "").TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            // Resets only when the open map, asset or item lives in the removed folder; otherwise
            // the current view stays.
            if (Same(_map?.Dir) || Same(_asset?.Dir) || Same(_item?.Dir))
            {
                // Any open dialog is closed as well, since it may refer to the removed entry.
                _map = null; _asset = null; _item = null; _confirm = null;
                _page = Page.Home; _history.Clear(); _scroll = Vector2.zero;
            }
        }

        /// <summary>Bestätigungsdialog über die Brücke öffnen (Löschen, Online entfernen, Sichtbarkeit), ausfüllen, bestätigen oder schließen; liefert den Schlüssel des offenen Dialogs.</summary>
        internal string ConfirmForBridge(string action, string typed = null, bool? option = null, bool ok = false)
        {
            // The action is normalised, so " Delete " and "delete" are the same; null becomes
            // empty and only applies typed, option and ok to the current dialog.
            action = (action ?? "").Trim().ToLowerInvariant();
            // Close and cancel discard the dialog without running OnOk and return an empty key.
            if (action is "close" or "cancel") { _confirm = null; return ""; }
            if (action.Length > 0)
            {
                // Map actions apply only on the detail page of the Mine section. Otherwise an open
                // asset is used, then an open item; unknown actions open nothing.
                if (_page == Page.Detail && _section == Section.Mine && _map != null)
                {
                    var e = _map;
                    if (action == "delete") AskDeleteMap(e);
                    else if (e.Online != null && !e.Downloaded)
                    {
                        if (action == "unpublish") AskUnpublish("map", e.Online.Id, e.Dir, e.Title);
                        else if (action is "private" or "public") AskVisibility("map", e.Online.Id, e.Dir, e.Title, action == "public");
                    }
                }
                else if (_asset != null)
                {
                    var a = _asset;
                    var aLink = ContentPublisher.State("asset", a.Dir, out _);
                    if (action == "delete") AskDeleteAsset(a);
                    else if (aLink != null && action == "unpublish") AskUnpublish("asset", aLink.Id, a.Dir, a.Title);
                    else if (aLink != null && action is "private" or "public") AskVisibility("asset", aLink.Id, a.Dir, a.Title, action == "public");
                }
                else if (_item != null)
                {
                    var e = _item;
                    var link = ContentPublisher.State("item", e.Dir, out _);
                    if (action == "delete") AskDeleteItem(e);
                    else if (link != null && action == "unpublish") AskUnpublish("item", link.Id, e.Dir, e.Title);
                    else if (link != null && action is "private" or "public") AskVisibility("item", link.Id, e.Dir, e.Title, action == "public");
                }
            }
            // Typed text and option are applied to whichever dialog is open, including one opened
            // earlier by a click rather than by this call.
            if (_confirm != null)
            {
                if (typed != null) _confirm.Typed = typed;
                if (option != null) _confirm.Opt = option.Value;
                if (ok)
                {
                    var dlg = _confirm;
                    // The same trimmed, case-insensitive name check as the OK button. On mismatch
                    // this throws and the dialog stays open.
                    if (dlg.TypeName != null && !string.Equals((dlg.Typed ?? "").Trim(), dlg.TypeName.Trim(), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException($"Bestätigung verlangt den Namen „{dlg.TypeName}“ (typed).");
                    _confirm = null;
                    Plugin.Log.LogInfo($"[Forge] Workshop: bestätigt per Brücke ({dlg.Key}{(dlg.OptDe != null ? ", Option=" + dlg.Opt : "")}).");
                    // Unlike the button path, OnOk runs immediately inside this call, after the
                    // dialog is cleared.
                    dlg.OnOk?.Invoke(dlg.Opt);
                }
            }
            // Returns the key of the dialog still open, or "" after closing or confirming.
            return ConfirmKey;
        }

        /// <summary>
        /// Any mode other than "play" allows the workshop view, and any mode other than "edit"
        /// allows departure, so a third mode value enables both.
        /// </summary>
        private bool Workshop => _mode != "play";
        private bool Departure => _mode != "edit";
        private static bool InAirport => AirportLayout.InAirport;

        /// <summary>Abflug nur am Flughafen oder im Hauptmenü außerhalb eines Lobbyraums.</summary>
        private static bool CanDepart => InAirport || (MainMenuLobby.InMainMenu && !InLobbyRoom);

        private bool AssetsAllowed => true;

        /// <summary>
        /// Guest restrictions apply unless the terminal was opened from the editor.
        /// </summary>
        private bool GuestView => TerminalGuard.GuestLocked && !_fromEditor;

        /// <summary>Die Unterreiter-Liste, gecacht: neu aufgebaut nur bei geändertem Stand oder nach einer Sekunde.</summary>
        private List<SubTab> SubTabsCached(GUIStyle measure)
        {
            // The key combines every input that changes the tab set or its counts, including list
            // versions, section, font and the lobby player or trash count for the relevant
            // section.
            var key = Stamp.Start(7).Add((int)_section).Add(_fromEditor).Add(AssetsAllowed).Add(InLobbyRoom)
                        .Add(_listsVersion).Add(WorkshopLibrary.Version).Add(WorkshopAssets.Version)
                        .Add(WorkshopItems.Version).Add(WorkshopNpcs.Version)
                        .AddRef(measure.font).Add(_section == Section.Lobby ? LobbyPlayerCount() : 0)
                        .Add(_section == Section.Mine ? TrashCount : 0).Value;
            float now = Time.unscaledTime;
            // The cached list is reused only while the key is unchanged and it is younger than one
            // second. For example, it is reused at 0.4 s and rebuilt at 1.2 s even with the same
            // key, so counts outside the key still refresh.
            if (key == _subTabsKey && now - _subTabsAt < 1.0f) return _subTabs;
            _subTabsKey = key; _subTabsAt = now;
            _subTabs.Clear();
            foreach (var (label, page, count, action) in SubTabs())
            {
                // A negative count means the tab shows no number; otherwise the count follows two
                // spaces in the faint colour.
                string text = count >= 0 ? $"{label}  <color=#{Ws.FaintHex}>{count}</color>" : label;
                // Width is measured on the plain label, without the colour tags, plus the count
                // text and 28 padding. For example, a label of 60 and "  3" of 18 give 106.
                float w = MeasureCached(measure, label) + (count >= 0 ? MeasureCached(measure, "  " + count) : 0) + 28;
                _subTabs.Add(new SubTab { Label = label, Text = text, Page = page, Count = count, Action = action, Width = w });
            }
            return _subTabs;
        }

        /// <summary>
        /// Each history step stores section, page, the three selections and the vertical scroll, so
        /// going back restores the position.
        /// </summary>
        private void PushHistory() => _history.Push((_section, _page, _map, _asset, _item, _scroll.y));

        /// <summary>
        /// Created on first use: an existing AssetViewer on the object is reused, otherwise one is
        /// added, and the result is stored for later calls.
        /// </summary>
        private AssetViewer Viewer => _viewer != null ? _viewer : (_viewer = GetComponent<AssetViewer>() ?? gameObject.AddComponent<AssetViewer>());

        private void Awake()
        {
            Instance = this;
            // Turns off Unity's GUILayout pass for this component; all drawing here uses explicit
            // Rects.
            useGUILayout = false;
            // Subscribes to workshop load events; OnDestroy removes the handler so the static
            // event does not keep the destroyed panel alive.
            WorkshopLoad.Applied += OnWorkshopApplied;
        }

        private void OnDestroy() => WorkshopLoad.Applied -= OnWorkshopApplied;
    }
}
