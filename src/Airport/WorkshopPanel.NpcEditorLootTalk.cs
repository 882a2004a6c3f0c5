/*
 * Draws the ranged-attack, boss, animation, loot and talk sections of the NPC editor page in
 * immediate mode, one call per frame. Each section method starts drawing at the vertical position
 * by, writes slider and chip edits straight into the shared spec _ne, and returns the height it
 * used, so the caller can stack sections one under another. Clicks that add, remove or reselect
 * things are wrapped in Later callbacks instead of being applied inline. ItemSearch serves both
 * the loot step and the dialog item choices: the _neItemFor key decides which caller shows its
 * search. Dialog template choices (_neDlgKind, _neBring, _neGet) rebuild _ne.Dialog as a whole.
 */
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Build.Models;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Npc;
using UnityEngine;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        // ── Figur ('Neue Figur' hat eine richtige Seite: Stufen, Kampf, Beute, Helfer, Boss, Sprache) ──

        private float NeRanged(float bx, float by, float bw)
        {
            // The start position is kept so the method can return the height it used as by minus
            // more.
            float more = by;
            // Drawing this section attaches a default NpcRangedSpec when none exists, so from then
            // on the spec has a ranged block even if nothing is changed.
            var rg = _ne.Ranged ?? new NpcRangedSpec();
            _ne.Ranged = rg;
            // The chip selection below treats a null Projectile as "stone", so an unset projectile
            // highlights the stone chip.
            Caps(new Rect(bx, by, bw, 16f), Loc.Tr("Geschoss", "Projectile"));
            by += 22f;
            by += ChipFlow(new Rect(bx, by, bw, 40f), NeProjectiles.Select(NeProjectileName).ToList(),
                i => (rg.Projectile ?? "stone") == NeProjectiles[i], out int shot, 28f);
            by += 8f;
            // Only a non-negative chip index is applied.
            if (shot >= 0)
            {
                rg.Projectile = NeProjectiles[shot];
                // Choosing "spell" with no element set gives it "fire", so a spell never starts
                // without an element.
                if (rg.Projectile == "spell" && string.IsNullOrEmpty(rg.Element)) rg.Element = "fire";
            }
            // The leading empty string is the "none" choice at index 0, so picking it stores ""
            // rather than null.
            var els = new List<string> { "" };
            els.AddRange(LorviNex.Build.Items.ForgeVfx.Elements.Select(e => e.Id));
            Caps(new Rect(bx, by, bw, 16f), Loc.Tr("Element (Zauber oder Leuchtspur)", "Element (spell or glowing trail)"));
            by += 22f;
            by += ChipFlow(new Rect(bx, by, bw, 80f),
                els.Select(e => e == "" ? Loc.Tr("keins", "none") : LorviNex.Build.Items.ForgeVfx.Find(e)?.Name ?? e).ToList(),
                i => (rg.Element ?? "") == els[i], out int el, 26f);
            by += 8f;
            if (el >= 0) rg.Element = els[el];
            // Each value is copied to a local because properties cannot be passed by ref, and it
            // is rounded again before it is stored back.
            float r = rg.Range;
            by += SliderRow(bx, by, bw, Loc.Tr("Schussweite", "Range"), ref r, 5f, 60f, "ne_rrange", f => $"{f:0} m");
            rg.Range = Mathf.Round(r);
            // Aggro only grows here, to at least the range plus 4 m. For example, a 30 m range
            // lifts an aggro of 20 to 34 and leaves 40 unchanged.
            _ne.Aggro = Mathf.Max(_ne.Aggro, rg.Range + 4f);
            float kp = rg.KeepAway;
            by += SliderRow(bx, by, bw, Loc.Tr("Hält Abstand", "Keeps away"), ref kp, 0f, 20f, "ne_rkeep", f => $"{f:0} m");
            rg.KeepAway = Mathf.Round(kp);
            float sp = rg.Speed;
            by += SliderRow(bx, by, bw, Loc.Tr("Geschosstempo", "Projectile speed"), ref sp, 5f, 80f, "ne_rspeed", f => $"{f:0} m/s");
            rg.Speed = Mathf.Round(sp);
            // Gravity is stored as a 0–1 fraction and shown in percent. For example, 0.35 becomes
            // 35 %, and the value is rounded to a whole percent on the way back.
            float gr = rg.Gravity * 100;
            by += SliderRow(bx, by, bw, Loc.Tr("Fallkurve", "Drop"), ref gr, 0f, 100f, "ne_rgrav", f => $"{f:0} %");
            rg.Gravity = Mathf.Round(gr) / 100f;
            float sread = rg.Spread;
            by += SliderRow(bx, by, bw, Loc.Tr("Streuung", "Spread"), ref sread, 0f, 15f, "ne_rspread", f => $"{f:0.0}°");
            // Spread keeps one decimal: 2.34 → 23.4 → 23 → 2.3.
            rg.Spread = Mathf.Round(sread * 10) / 10f;
            float scale = rg.Scale;
            by += SliderRow(bx, by, bw, Loc.Tr("Geschossgröße", "Projectile size"), ref scale, 0.3f, 3f, "ne_rscale", f => $"{f:0.0}×");
            rg.Scale = Mathf.Round(scale * 10) / 10f;
            return by - more;
        }

        /// <summary>
        /// Needs _ne.Boss to be non-null, because it is dereferenced without a check.
        /// </summary>
        private float NeBoss(float bx, float by, float bw)
        {
            float more = by;
            var bs = _ne.Boss;
            Caps(new Rect(bx, by, bw, 16f), Loc.Tr("Boss", "Boss"));
            by += 22f;
            // EnrageAt is a health fraction shown in percent. Values under 1 % are labelled
            // "never", and the slider stops at 90 %.
            float en = bs.EnrageAt * 100;
            by += SliderRow(bx, by, bw, Loc.Tr("Wütend ab", "Enraged below"), ref en, 0f, 90f, "ne_enr",
                f => f < 1f ? Loc.Tr("nie", "never") : $"{f:0} %");
            bs.EnrageAt = Mathf.Round(en) / 100f;
            // Enrage is a multiplier from 1.0 to 2.5, shown as 100–250 %. The en local is reused
            // for it.
            en = bs.Enrage * 100;
            by += SliderRow(bx, by, bw, Loc.Tr("Wut-Stärke", "Rage strength"), ref en, 100f, 250f, "ne_enrs", f => $"{f:0} %");
            bs.Enrage = Mathf.Round(en) / 100f;

            Caps(new Rect(bx, by, bw, 16f), Loc.Tr("Ruft Helfer (andere NPCs aus deinem Workshop)", "Calls helpers (other NPCs from your workshop)"));
            by += 22f;
            // Helpers can only be saved workshop NPCs that have a folder and a main type, that are
            // not the entry being edited and that are not bosses. A boss therefore cannot call
            // itself or another boss.
            var pool = WorkshopNpcs.Items.Where(e => e.Dir != null && e != _neEntry && e.Main != null && e.Main.Boss == null).ToList();
            var labels = new List<string> { Loc.Tr("keine", "none") };
            labels.AddRange(pool.Select(e => TerminalText.Esc(e.Title)));
            string addsId = bs.Adds;
            // The stored helper copy is found by the Adds id, ignoring case. _neHelpers must be
            // non-null at this point.
            var helper = _neHelpers!.FirstOrDefault(h => string.Equals(h.Id, addsId, System.StringComparison.OrdinalIgnoreCase));
            // Index 0 is "none". Otherwise the pool position is shifted by one for the "none"
            // chip. If the helper is not in the pool, FindIndex gives -1 and current becomes 0, so
            // the chip predicate falls back to matching a label against the stored helper's name.
            int current = string.IsNullOrEmpty(addsId) ? 0 : 1 + pool.FindIndex(e => helper != null && string.Equals(e.Main.Id, helper.Id, System.StringComparison.OrdinalIgnoreCase));
            by += ChipFlow(new Rect(bx, by, bw, 120f), labels,
                i => i == current || (i > 0 && current <= 0 && helper != null && labels[i] == TerminalText.Esc(helper.Name)), out int pick, 26f);
            by += 8f;
            // Picking "none" clears both the Adds id and the cloned helper types.
            if (pick == 0) { bs.Adds = ""; _neHelpers!.Clear(); }
            else if (pick > 0)
            {
                var who = pool[pick - 1];
                // The chosen NPC's types are cloned into _neHelpers, and its main id becomes the
                // Adds reference.
                _neHelpers = who.Data.Types.Select(NeClone).ToList();
                bs.Adds = who.Main.Id;
            }

            // This case is a boss that still names a helper when no candidate NPC exists and no
            // stored copy matches.
            if (!string.IsNullOrEmpty(bs.Adds) && pool.Count == 0 && helper == null)
                by += NoteText(bx, by, bw, Loc.Tr("Helfer fehlt – erst einen einfachen Kämpfer als NPC speichern.", "Helper missing – save a simple fighter NPC first."));
            if (!string.IsNullOrEmpty(bs.Adds))
            {
                float count = bs.AddsCount;
                by += SliderRow(bx, by, bw, Loc.Tr("Anzahl je Ruf", "Count per call"), ref count, 1f, 10f, "ne_addc", f => $"{f:0}");
                bs.AddsCount = Mathf.RoundToInt(count);
                // nb keeps the count from before the slider so a change can be detected. A null
                // AddsAt counts as 0.
                float nf = bs.AddsAt?.Count ?? 0, nb = nf;
                by += SliderRow(bx, by, bw, Loc.Tr("Wie oft", "How often"), ref nf, 1f, 4f, "ne_addn",
                    f => $"{f:0}×");
                int calls = Mathf.RoundToInt(nf);
                // The health thresholds are regenerated only when the call count changes, evenly
                // spaced below full health. For example, 3 calls give 0.75, 0.5 and 0.25, and 2
                // calls give 0.67 and 0.33. An unchanged count keeps the existing list.
                if (calls != Mathf.RoundToInt(nb))
                    bs.AddsAt = Enumerable.Range(1, calls).Select(i => Mathf.Round(100f * (1f - i / (float)(calls + 1))) / 100f).ToList();
            }
            else if (pool.Count == 0)
                by += NoteText(bx, by, bw, Loc.Tr("Noch keine anderen NPCs im Workshop – speichere erst einen Kämpfer, dann kann der Boss ihn rufen.",
                    "No other NPCs in the workshop yet – save a fighter first, then the boss can call it."));
            return by - more;
        }

        private float NeStepAnims(float bx, float by, float bw)
        {
            float more = by;
            var m = _neView;
            // Both early returns hand back only the note's height.
            if (NeBodyFile == null) return NoteText(bx, by, bw, Loc.Tr("Erst eine Figur wählen.", "Pick a figure first."));
            if (m == null || m.Clips.Count == 0)
                return NoteText(bx, by, bw, Loc.Tr("Die Figur lädt noch – oder sie hat keine Animationen.", "The figure is still loading – or it has no animations."));
            by += NoteText(bx, by, bw, Loc.Tr("Der Mod sucht die passende Animation je Rolle selbst („auto“). Passt eine nicht, mit ‹ › eine andere wählen – ▶ spielt sie links ab.",
                "The mod picks an animation per role itself (“auto”). If one doesn't fit, choose another with ‹ › – ▶ plays it on the left."));
            // The default clip is the fallback that RoleClip uses when a role has no match of its
            // own.
            string fallback = ModelAnimations.DefaultClip(m.Clips);
            foreach (var role in ForgeNpc.RoleNames)
            {
                // Hostile figures get no "talk" row.
                if (role == "talk" && _ne.Faction == "hostile") continue;
                // explicitClip is only what the spec sets for this role. shown is the clip
                // actually resolved, whether explicit or automatic.
                string explicitClip = _ne.Anims != null && _ne.Anims.TryGetValue(role, out var own) ? own : null;
                string shown = ForgeNpc.RoleClip(role, m.Clips, _ne.Anims, fallback);
                Label(new Rect(bx, by, 110, 30), RoleName(role), St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft));
                var slot = new Rect(bx + 112, by, bw - 112 - 84, 30);
                Fill(slot, Ws.Inset, 8);
                // An explicit choice shows plain, an automatic match is prefixed with a faint
                // "auto:", and a role with nothing resolved shows a faint "none".
                Label(new Rect(slot.x + 10, slot.y, slot.width - 20, slot.height),
                    explicitClip != null ? TerminalText.Esc(explicitClip) : shown != null ? $"<color=#{ColorUtility.ToHtmlStringRGB(Ws.Faint)}>auto:</color> {TerminalText.Esc(shown)}" : $"<color=#{ColorUtility.ToHtmlStringRGB(Ws.Faint)}>{Loc.Tr("keine", "none")}</color>",
                    St(F.Body, 12, Ws.Text, TextAnchor.MiddleLeft));
                // -1 stands for "auto", meaning no explicit clip. An explicit name missing from
                // Clips also yields -1.
                int at = explicitClip == null ? -1 : m.Clips.IndexOf(explicitClip);
                string force = role;
                if (IconButton(new Rect(slot.xMax + 4, by, 26, 30), Icon.ChevL, Btn.Ghost))
                {
                    // Stepping left from auto wraps to the last clip, and stepping left from clip
                    // 0 returns to auto. With 5 clips, -1 → 4 and 0 → -1.
                    int to = at - 1; Later(() => SetRoleClip(force, to < -1 ? m.Clips.Count - 1 : to, m));
                }
                if (IconButton(new Rect(slot.xMax + 30, by, 26, 30), Icon.ChevR, Btn.Ghost))
                {
                    // Stepping right past the last clip returns to auto, and stepping right from
                    // auto goes to clip 0.
                    int to = at + 1; Later(() => SetRoleClip(force, to >= m.Clips.Count ? -1 : to, m));
                }
                if (shown != null && IconButton(new Rect(slot.xMax + 56, by, 26, 30), Icon.Play, Btn.Ghost))
                {
                    // ▶ previews the resolved clip, so an automatic pick can be checked too.
                    int play = m.Clips.IndexOf(shown); Later(() => Viewer.SetClip(m, play));
                }
                by += 36;
            }
            return by - more;
        }

        /// <summary>Eine angeklickte Rolle: einen Clip wählen, ein negativer Index hebt die Wahl auf.</summary>
        private void SetRoleClip(string role, int index, AssetViewer.Model m)
        {
            // A negative index removes the role's explicit clip, which hands it back to automatic
            // matching.
            if (index < 0)
            {
                _ne.Anims?.Remove(role);
                if (_ne.Anims != null && _ne.Anims.Count == 0) _ne.Anims = null;    // leer = wie nie gesetzt
            }
            else
            {
                // The dictionary is created only when the first clip is set.
                _ne.Anims = _ne.Anims ?? new Dictionary<string, string>();
                _ne.Anims[role] = m.Clips[index];
            }
            // After the change the viewer plays whatever the role now resolves to, so clearing the
            // clip previews the automatic pick.
            string shown = ForgeNpc.RoleClip(role, m.Clips, _ne.Anims, ModelAnimations.DefaultClip(m.Clips));
            if (shown != null) Viewer.SetClip(m, m.Clips.IndexOf(shown));
        }

        private float NeStepLoot(float bx, float by, float bw)
        {
            float more = by;
            // A missing drop list is replaced by an empty local that is not attached to the spec.
            // New drops are attached by the ItemSearch callback below.
            var drops = _ne.Drops ?? new List<NpcDropSpec>();
            if (drops.Count == 0) by += NoteText(bx, by, bw, Loc.Tr("Lässt nichts fallen. Beute erscheint beim Besiegen an seiner Stelle.", "Drops nothing. Loot appears where it's defeated."));
            for (int i = 0; i < drops.Count; i++)
            {
                var d = drops[i];
                int at = i;
                // The item id is resolved through the catalog for its label, falling back to the
                // raw id.
                Label(new Rect(bx, by, bw * 0.38f, 30), $"<b>{TerminalText.Esc(ItemCatalog.Label(ItemCatalog.Resolve(d.Item) ?? d.Item))}</b>",
                    St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft));
                float pct = d.Chance * 100;
                // Each row's slider key includes the index. Chance is stored as a fraction rounded
                // to a whole percent, with a minimum of 1 %.
                pct = Slider(new Rect(bx + bw * 0.4f, by + 5, bw * 0.28f, 20), pct, 1f, 100f, $"ne_dc{i}");
                d.Chance = Mathf.Round(pct) / 100f;
                Label(new Rect(bx + bw * 0.69f, by, 50, 30), $"{d.Chance * 100:0} %", St(F.Body, 12, Ws.Accent, TextAnchor.MiddleLeft));
                // Count stays between 1 and 10. The row index is captured in at for the deferred
                // change.
                if (IconButton(new Rect(bx + bw - 118, by, 28, 30), Icon.ChevL, Btn.Ghost)) Later(() => drops[at].Count = Mathf.Max(1, drops[at].Count - 1));
                Label(new Rect(bx + bw - 88, by, 30, 30), $"{d.Count}×", St(F.Body, 13, Ws.Text, TextAnchor.MiddleCenter));
                if (IconButton(new Rect(bx + bw - 58, by, 28, 30), Icon.ChevR, Btn.Ghost)) Later(() => drops[at].Count = Mathf.Min(10, drops[at].Count + 1));
                // Removing the last drop sets Drops back to null, the same "empty = never set"
                // rule used for Anims.
                if (IconButton(new Rect(bx + bw - 28, by, 28, 30), Icon.Cross, Btn.Ghost))
                    Later(() => { drops.RemoveAt(at); _ne.Drops = drops.Count > 0 ? drops : null; });
                by += 36;
            }
            by += 4;
            // When _neItemFor is "drop", the search replaces the add button.
            if (_neItemFor != "drop")
            {
                if (Button(new Rect(bx, by, 220, 34), Loc.Tr("Gegenstand dazu", "Add an item"), Btn.Secondary, Icon.Plus, true, 13))
                    Later(() => { _neItemFor = "drop"; _neItemQ = ""; });
                by += 40;
            }
            else
                by += ItemSearch(bx, by, bw, item =>
                {
                    // Drops is read again when the pick happens. Each new drop starts at 100 %
                    // chance and a count of 1.
                    var list = _ne.Drops ?? new List<NpcDropSpec>();
                    list.Add(new NpcDropSpec { Item = item, Chance = 1f, Count = 1 });
                    _ne.Drops = list;
                });
            return by - more;
        }

        /// <summary>Sucht in allen Gegenständen nach Namen oder Prefab; ein Klick auf eine Zeile trifft die Wahl.</summary>
        private float ItemSearch(float x, float y, float w, System.Action<string> pick)
        {
            float more = y;
            // The cross closes the search by clearing _neItemFor, whatever the caller was.
            _neItemQ = Field(new Rect(x, y, w - 44, 34), _neItemQ, "ne_itemq", Loc.Tr("Gegenstand suchen, z. B. Seil, Riegel …", "Search an item, e.g. rope, bar …"), Icon.Search, 13);
            if (IconButton(new Rect(x + w - 38, y + 2, 32, 30), Icon.Cross, Btn.Ghost)) Later(() => _neItemFor = "");
            y += 42;
            // An empty query lists everything up to the cap.
            string q = _neItemQ.Trim();
            var shown = new List<(string prefab, string label, Texture2D icon)>();
            // Workshop items come first and are marked custom.
            foreach (var item in WorkshopItems.Items.Where(i => i.Dir != null && (q.Length == 0 || Has(i.Title, q) || Has(i.Id, q))).Take(12))
                shown.Add((item.Prefab, item.Title + Loc.Tr(" (eigenes)", " (custom)"), WorkshopItems.IconOf(item)));
            foreach (var item in WorkshopItems.VanillaItems().Where(i => q.Length == 0 || Has(i.Label, q) || Has(i.Prefab, q)))
                shown.Add((item.Prefab, item.Label, item.Icon));
            // Vanilla items only fill what is left of the 12 slots. For example, 5 custom matches
            // leave room for 7 vanilla ones.
            shown = shown.Take(12).ToList();
            if (shown.Count == 0)
            {
                Label(new Rect(x, y, w, 24), Loc.Tr("Nichts gefunden.", "Nothing found."), St(F.Hand, 16, Ws.Muted, TextAnchor.MiddleLeft));
                // The height for "nothing found" is the 24 px label plus spacing.
                return y + 28 - more;
            }
            // Above 520 px there are three columns, otherwise two.
            int cols = w > 520 ? 3 : 2;
            // Card width shares out what is left after the 8 px gaps. For example, 600 px in 3
            // columns gives (600 − 16) / 3 ≈ 194.7.
            float cardW = (w - 8 * (cols - 1)) / cols;
            for (int n = 0; n < shown.Count; n++)
            {
                var it = shown[n];
                // Cards fill rows left to right, each row 38 px high.
                var r = new Rect(x + (n % cols) * (cardW + 8), y + (n / cols) * 38, cardW, 32);
                bool on = Hot(r);
                Fill(r, on ? Ws.CardHover : Ws.Card, 8);
                if (it.icon != null) Image(new Rect(r.x + 4, r.y + 2, 28, 28), it.icon, 4, ScaleMode.ScaleAndCrop);
                Label(new Rect(r.x + 38, r.y, r.width - 42, r.height), TerminalText.Esc(Clip(it.label, 30)), St(F.Body, 12, Ws.Text, TextAnchor.MiddleLeft));
                if (on) Stroke(r, Ws.Accent, 1.2f, 8);
                // A pick also closes the search and clears the query. The prefab is copied into a
                // local for the deferred call.
                if (Click(r)) { string item = it.prefab; Later(() => { pick(item); _neItemFor = ""; _neItemQ = ""; }); }
            }
            // Rows use ceiling division: 7 cards in 3 columns make 3 rows, so 3·38 + 4 = 118.
            y += ((shown.Count + cols - 1) / cols) * 38 + 4;
            return y - more;
        }

        private float NeStepTalk(float bx, float by, float bw)
        {
            float more = by;
            var spec = _ne;
            // Talking is on exactly when a dialog exists. Turning it on builds the current
            // template, and turning it off discards the whole dialog.
            bool talks = spec.Dialog != null;
            bool was = talks;
            by += CheckRow(bx, by, bw, Loc.Tr("Kann reden (Spieler drücken E vor ihm)", "Can talk (players press E in front of it)"), ref talks);
            if (talks != was) spec.Dialog = talks ? EditorUi.DlgTemplate(_neDlgKind, NeWho(), _neBring, _neGet) : null;
            // Without a dialog only the checkbox height counts.
            if (spec.Dialog == null) return by - more;
            Caps(new Rect(bx, by, bw, 16f), Loc.Tr("Vorlage", "Template"));
            by += 22;
            // The fixed 76 px advance after the grid fits two rows of 36 px plus 4.
            int cols = 2;
            float cw = (bw - 8) / cols;
            for (int i = 0; i < NeDlgKinds.Length; i++)
            {
                string kind = NeDlgKinds[i];
                var r = new Rect(bx + (i % cols) * (cw + 8), by + (i / cols) * 36, cw, 30);
                if (Chip(r, EditorUi.DlgTemplateName(kind), _neDlgKind == kind))
                {
                    string use = kind;
                    // A new template rebuilds the whole dialog and drops any text already edited.
                    Later(() => { _neDlgKind = use; _ne.Dialog = EditorUi.DlgTemplate(use, NeWho(), _neBring, _neGet); });
                }
            }
            by += 76;
            by += NoteText(bx, by, bw, EditorUi.DlgTemplateTip(_neDlgKind) + Loc.Tr(" Eine andere Vorlage ersetzt die Texte.", " Another template replaces the texts."));
            // "trade" has both a brought and a given item, while "gift" has only the given one.
            if (_neDlgKind == "trade" || _neDlgKind == "gift")
            {
                if (_neDlgKind == "trade") by += NeItemParam(bx, by, bw, Loc.Tr("Spieler bringt", "Player brings"), _neBring, "bring", p => _neBring = p);
                by += NeItemParam(bx, by, bw, _neDlgKind == "trade" ? Loc.Tr("… und bekommt", "… and gets") : Loc.Tr("Schenkt", "Gives"), _neGet, "get", p => _neGet = p);
            }

            by += 6;
            var dlg = spec.Dialog;
            // Node and answer texts are edited in place on the dialog objects.
            foreach (var node in dlg.Nodes)
            {
                Fill(new Rect(bx, by, bw, 1), Ws.LineSoft, 0);
                by += 10;
                // An empty title falls back to a generic "Figure".
                string who = string.IsNullOrWhiteSpace(_neTitle) ? Loc.Tr("Figur", "Figure") : _neTitle.Trim();
                // The start node is marked as first, and other nodes show their id so Next targets
                // can be followed.
                Caps(new Rect(bx, by, bw, 16f), (Loc.Tr(who + " sagt", who + " says")) + (node.Id == dlg.Start ? Loc.Tr(" (zuerst)", " (first)") : " · " + node.Id));
                by += 22;
                float th = AreaHeight(node.Text, bw, 54);
                node.Text = TextArea(new Rect(bx, by, bw, th), node.Text, "ne_dn_" + node.Id, Loc.Tr("Was sagt die Figur?", "What does the figure say?"));
                by += th + 6;
                // A conditional node shows its condition and the node used otherwise.
                if (!string.IsNullOrEmpty(node.If))
                    by += NoteText(bx + 12, by, bw - 12, Loc.Tr("nur wenn ", "only if ") + EditorUi.DlgCondText(node.If) + Loc.Tr(" – sonst „" + node.Else + "“", " – else “" + node.Else + "”"));
                for (int i = 0; i < node.Options.Count; i++)
                {
                    var op = node.Options[i];
                    Label(new Rect(bx + 12, by, 24, 32), "→", St(F.Body, 14, Ws.Accent, TextAnchor.MiddleLeft));
                    op.Text = Field(new Rect(bx + 36, by, bw - 36, 32), op.Text, $"ne_do_{node.Id}_{i}", Loc.Tr("Antwort des Spielers", "Player's answer"), Icon.None, 13);
                    by += 36;
                    var facts = new List<string>();
                    if (!string.IsNullOrEmpty(op.If)) facts.Add(Loc.Tr("nur wenn ", "only if ") + EditorUi.DlgCondText(op.If));
                    if (op.Actions != null && op.Actions.Count > 0) facts.Add(string.Join(", ", op.Actions.Select(EditorUi.DlgActionText)));
                    // An empty Next ends the conversation after this answer.
                    facts.Add(string.IsNullOrEmpty(op.Next) ? Loc.Tr("Gespräch endet", "conversation ends") : Loc.Tr("weiter zu „" + op.Next + "“", "on to “" + op.Next + "”"));
                    by += NoteText(bx + 36, by - 2, bw - 36, string.Join(" · ", facts));
                }
            }
            by += NoteText(bx, by, bw, Loc.Tr("Mehr Abschnitte, Bedingungen, Merker und Aktionen: nach „In Karte verwenden“ im Editor › Inspektor › Gespräch – dort mit „Im Workshop aktualisieren“ zurück ins Paket.",
                "More sections, conditions, flags and actions: after “Use in map” in the editor › inspector › Talk – then “Update in workshop” brings it back into the package."));
            return by - more;
        }

        /// <summary>
        /// The name put into templates falls back to a generic wanderer when the title is blank.
        /// </summary>
        private string NeWho() => !string.IsNullOrWhiteSpace(_neTitle) ? _neTitle.Trim() : Loc.Tr("ein Wanderer", "a wanderer");

        /// <summary>Ein Gegenstand für die Gesprächsvorlage; eine neue Wahl baut das Gespräch neu auf.</summary>
        private float NeItemParam(float bx, float by, float bw, string label, string current, string key, System.Action<string> set)
        {
            float more = by;
            Label(new Rect(bx, by, 140, 32), label, St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft));
            Label(new Rect(bx + 142, by, bw - 142 - 100, 32), $"<b>{TerminalText.Esc(ItemCatalog.Label(ItemCatalog.Resolve(current) ?? current))}</b>",
                St(F.Body, 13, Ws.Accent, TextAnchor.MiddleLeft));
            // The Change button is hidden while this parameter's search is open.
            if (_neItemFor != key && Button(new Rect(bx + bw - 96, by, 96, 30), Loc.Tr("Ändern", "Change"), Btn.Secondary, Icon.Pencil, true, 12))
                Later(() => { _neItemFor = key; _neItemQ = ""; });
            by += 36;
            // A pick stores the item through set and then rebuilds the dialog from the template,
            // which overwrites edited texts.
            if (_neItemFor == key)
                by += ItemSearch(bx, by, bw, p =>
                {
                    set(p);
                    _ne.Dialog = EditorUi.DlgTemplate(_neDlgKind, NeWho(), _neBring, _neGet);
                });
            return by - more;
        }
    }
}
