/*
 * Draws part of the NPC editor form: a grid for picking a 3D model as the NPC's figure, a report
 * on how well a model will animate as an NPC, a grid of behaviour kinds, and the sliders for the
 * NPC's numbers. Each drawing method takes a position and width, draws from that point and returns
 * the height it used, so the caller can stack the next section below it. Clicks hand their work to
 * Later as a lambda, which picks a figure or applies a kind to the shared _ne record. The picker
 * keeps its filter and search text in _neFigAll and _neFigQ. The kind step keeps dialogue in
 * _neDlgStash when a new kind clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Build.Models;
using LorviNex.Format;
using static LorviNex.Plugin;
using UnityEngine;
using static LorviNex.Airport.WorkshopPanel;

namespace LorviNex.Airport
{
    /// <summary>the models you can give an npc: riggedness and clips, so a static mesh reads as glidey</summary>
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>the figure grid: every 3D asset with a file, animated and rigged ones first, then yours and subscribed ones</summary>
        private float FigurePicker(float x, float y, float w)
        {
            // y0 marks the top, so every return can report the height used as the current y minus
            // y0.
            float y0 = y;
            // Only assets that have a file are offered. Rigged reads the joint names from the
            // file, and its result is paired with the item in a tuple so the filter, the sort and
            // the badge reuse one answer per item on each draw.
            var all = WorkshopAssets.Items.Where(a => a.File != null).Select(a => (item: a, rigged: Rigged(a))).ToList();
            // A figure counts as moving when it is flagged Animated or has a skeleton.
            int moving = all.Count(t => t.item.Animated || t.rigged);
            // A null _neFigAll means the user hasn't chosen a view yet. In that case the picker
            // shows all models only when there are no moving figures at all, so it never opens on
            // an empty skeleton-only list.
            bool showAll = _neFigAll ?? moving == 0;
            float half = (w - 8f) * 0.5f;
            // The two chips share the width minus an 8px gap. The first switches to the
            // skeleton-only view, the second to all models, and each label carries its count.
            if (Chip(new Rect(x, y, half, 30f), Loc.Tr($"Figuren mit Skelett ({moving})", $"Figures with a skeleton ({moving})"), !showAll, Ws.Green, Icon.None))
                _neFigAll = false;
            if (Chip(new Rect(x + half + 8f, y, half, 30f), Loc.Tr($"Alle Modelle ({all.Count})", $"All models ({all.Count})"), showAll, null, Icon.None))
                _neFigAll = true;
            y += 38f;
            y += NoteText(x, y, w, Loc.Tr(
                "Richtig laufen, angreifen und umfallen kann ein NPC, wenn das Modell ein Skelett und Animationen hat (GLB oder FBX, z. B. Idle, Walk, Run, Attack). Starre Modelle gehen auch – sie gleiten dann. Kostenlose CC0-Figuren mit Animationen: Quaternius, Kenney.",
                "An NPC walks, attacks and falls over properly when the model has a skeleton and animations (GLB or FBX, e.g. Idle, Walk, Run, Attack). Static models work too – they glide. Free CC0 figures with animations: Quaternius, Kenney."));
            _neFigQ = Field(new Rect(x, y, w, 34f), _neFigQ, "ne_figq", Loc.Tr("Modelle durchsuchen …", "Search models …"), Icon.Search, 13);
            y += 44f;
            // The query is trimmed, and an empty query matches every item.
            string q = _neFigQ.Trim();
            // The filter keeps moving figures, or everything in the all-models view, whose title,
            // id or any tag contains the query. Capping the clip count at 2 in the sort makes
            // multi-clip figures tie: items with 5 clips and 2 clips both sort as 2, and then
            // rigged, own, subscribed and title (ignoring case) decide the order.
            var list = all.Where(t => (showAll || t.item.Animated || t.rigged)
                        && (q.Length == 0 || Has(t.item.Title, q) || Has(t.item.Id, q) || t.item.Tags.Any(tg => Has(tg, q))))
                .OrderByDescending(t => Math.Min(t.item.Clips, 2))
                .ThenByDescending(t => t.rigged)
                .ThenByDescending(t => t.item.Mine)
                .ThenByDescending(t => t.item.Subscribed)
                .ThenBy(t => t.item.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The empty-state message depends on the cause: a search that matched nothing, a
            // skeleton-only view with no moving figures, or no 3D assets at all.
            if (list.Count == 0)
            {
                string msg = q.Length > 0 ? Loc.Tr("Nichts gefunden.", "Nothing found.")
                    : !showAll ? Loc.Tr("Noch keine Modelle mit Animationen – „Alle Modelle“ zeigt auch starre, oder lade eine animierte Figur hoch.",
                        "No models with animations yet – “All models” also shows static ones, or upload an animated figure.")
                    : Loc.Tr("Noch keine 3D-Assets – erst eins hochladen.", "No 3D assets yet – upload one first.");
                Label(new Rect(x, y, w, 44f), msg, St(F.Hand, 16, Ws.Muted, TextAnchor.MiddleLeft, wrap: true));
                // The empty state reserves a fixed 50px below its label.
                return y + 50f - y0;
            }
            // The column count is floor((w + 10) / 150), clamped to 2–6. For w = 620 that gives
            // floor(4.2) = 4 columns, each (620 − 30) / 4 = 147.5 wide, and 147.5 × 0.56 + 40 ≈
            // 122.6 tall.
            int cols = Mathf.Clamp(Mathf.FloorToInt((w + 10f) / 150f), 2, 6);
            float cw = (w - 10f * (cols - 1)) / cols, ch = cw * 0.56f + 40f;
            // At most three rows of tiles are drawn; the rest are only counted in the note below
            // the grid.
            int shown = Mathf.Min(list.Count, cols * 3);
            for (int n = 0; n < shown; n++)
            {
                var (item, rigged) = list[n];
                // Tile n goes to column n % cols and row n / cols, with a 10px gap between tiles.
                var r = new Rect(x + (n % cols) * (cw + 10f), y + (n / cols) * (ch + 10f), cw, ch);
                bool hover = Hot(r);
                Fill(r, hover ? Ws.CardHover : Ws.Card, 10f);
                // The thumbnail takes the top cw × 0.56 of the tile. The 40px left below it hold
                // the title and owner lines.
                var thumb = new Rect(r.x, r.y, r.width, cw * 0.56f);
                var tex = ThumbFor(item);
                // Without a thumbnail texture, a 32px person icon is centred in the thumbnail area
                // instead.
                if (tex != null) ImageTop(thumb, tex, 10f, 1f);
                else IconAt(new Rect(thumb.center.x - 16f, thumb.center.y - 16f, 32f, 32f), Icon.Person, Ws.Muted);
                var (badgeColor, badgeText) = FitnessBadge(item, rigged);
                Badge(thumb.x + 6f, thumb.y + 6f, badgeText, badgeColor, true, 10);
                // The title is clipped to 22 characters and passed through TerminalText.Esc before
                // the bold tags wrap it.
                Label(new Rect(r.x + 8f, thumb.yMax + 4f, r.width - 16f, Gap), "<b>" + TerminalText.Esc(Clip(item.Title, 22)) + "</b>",
                    St(F.Body, 12, Ws.Text, TextAnchor.MiddleLeft));
                // The second line reads "yours" for own assets, "subscribed" for subscribed ones,
                // and otherwise shows the escaped creator name.
                Label(new Rect(r.x + 8f, thumb.yMax + 20f, r.width - 16f, 16f),
                    item.Mine ? Loc.Tr("deins", "yours") : item.Subscribed ? Loc.Tr("abonniert", "subscribed") : TerminalText.Esc(item.Creator),
                    St(F.Body, 11, Ws.Faint, TextAnchor.MiddleLeft));
                if (hover) Stroke(r, Ws.Accent, 1.5f, 10f);
                if (Click(r))
                {
                    var sel = item;
                    // The pick is handed to Later with the tile's item captured in sel.
                    Later(() => PickFigure(sel));
                }
            }
            // The row count rounds up: 5 tiles in 4 columns gives (5 + 3) / 4 = 2 rows.
            y += ((shown + cols - 1) / cols) * (ch + 10f);
            // When tiles were cut off, a note gives how many more there are, e.g. 20 matches in a
            // 4-column grid show 12 and report 8 more.
            if (list.Count > shown)
            {
                int more = list.Count - shown;
                Label(new Rect(x, y, w, 20f), Loc.Tr($"… und {more} weitere – Suche eingrenzen.", $"… and {more} more – narrow the search."),
                    St(F.Body, 12, Ws.Faint, TextAnchor.MiddleLeft));
                y += 24f;
            }
            return y - y0;
        }

        /// <summary>the small corner badge on a figure tile: how many clips, or rigged, or static</summary>
        private static (Color, string) FitnessBadge(WorkshopAssets.Item a, bool rigged)
        {
            // Clip count is checked before riggedness, so a rigged model with one clip shows "1
            // ANIMATION". Only a model with no clips and no skeleton gets the grey STATIC badge.
            if (a.Clips >= 2) return (Ws.Green, Loc.Tr($"✓ {a.Clips} ANIMATIONEN", $"✓ {a.Clips} ANIMATIONS"));
            if (a.Clips == 1) return (Ws.Accent, "1 ANIMATION");
            if (rigged) return (Ws.Accent, Loc.Tr("SKELETT – ANIM. LEIHEN", "RIGGED – BORROW ANIMS"));
            return (new Color(0.45f, 0.45f, 0.45f), Loc.Tr("STARR", "STATIC"));
        }

        /// <summary>the fitness panel: how the picked model will behave as an npc – riggedness and clip count
        /// decide whether it walks, swings and falls properly or just glides as a static mesh</summary>
        private float NpcFitness(WorkshopAssets.Item a, float x, float y, float w)
            => NpcFitness(a.Clips, a.Ext, x, y, w, Rigged(a));

        /// <summary>Does this model carry a skeleton? Reads the glTF joint names.</summary>
        private static bool Rigged(WorkshopAssets.Item a)
            => a != null && a.File != null && GltfLoader.JointNames(a.File).Count > 0;

        /// <summary>A prop-only .fbx carrying a skeleton + clips is the worst surprise – the panel promises
        /// real movement after a pick whose file silently becomes a static mesh on import; say so here.</summary>
        private float FbxRigWarning(int bones, int anims, float x, float y, float w)
        {
            // The heading always names the bone count and adds the animation count only when it is
            // above zero. For 24 bones and 3 clips it reads "FBX with a skeleton (24 bones, 3
            // animation(s)) – lost on import".
            var head = Loc.Tr($"FBX mit Skelett ({bones} Knochen{(anims > 0 ? $", {anims} Animation(en)" : "")}) – geht beim Import verloren",
                $"FBX with a skeleton ({bones} bones{(anims > 0 ? $", {anims} animation(s)" : "")}) – lost on import");
            var body = Loc.Tr("Der FBX-Import übernimmt Skelett und Animationen noch nicht: als NPC wäre das Modell starr. Nimm die GLB/glTF-Fassung – viele Packs haben sie gleich daneben (bei Quaternius „Exports/GLB (Godot-Unreal)“).",
                "The FBX import doesn't take over skeleton and animations yet: as an NPC the model would be static. Use the GLB/glTF version – many packs ship it right next to it (Quaternius: “Exports/GLB (Godot-Unreal)”).");
            // The warning is drawn as a red fitness banner, so it has the same layout and returned
            // height as the other reports.
            return FitnessNote(x, y, w, Ws.Red, head, body);
        }

        /// <summary>
        /// The branches are checked in order: two or more clips is ready (green), a skeleton with
        /// no clips means borrow animations, exactly one clip means barely moves, and everything
        /// else is static (grey). A rigged model with one clip lands in the one-clip branch, and a
        /// negative clip count falls through to static.
        /// </summary>
        private float NpcFitness(int clips, string ext, float x, float y, float w, bool rigged = false)
        {
            string head; string body; Color col;
            // A null extension counts as empty and leading dots are stripped before a
            // case-insensitive compare, so "obj", ".obj" and ".OBJ" all count as OBJ.
            bool isObj = string.Equals((ext ?? "").TrimStart('.'), "OBJ", StringComparison.OrdinalIgnoreCase);
            if (clips >= 2)
            {
                col = Ws.Green;
                head = Loc.Tr($"Als NPC: bereit – {clips} Animationen", $"As an NPC: ready – {clips} animations");
                body = Loc.Tr("Ruhe, Gehen, Angriff, Treffer usw. sucht der Mod selbst aus den Animationsnamen; im NPC-Editor lässt sich jede Rolle ändern.",
                    "Idle, walk, attack, hit etc. are picked from the animation names; each role can be changed in the NPC editor.");
            }
            else if (rigged && clips == 0)
            {
                col = Ws.Accent;
                head = Loc.Tr("Als NPC: Skelett ✓, aber keine eigenen Animationen – Animationen leihen", "As an NPC: skeleton ✓, but no animations of its own – borrow animations");
                body = Loc.Tr("Viele Pakete liefern Figur und Bewegungen getrennt (Quaternius: „Compatible with the Universal Animation Library“). Lade die Animations-Figur (z. B. die Universal Animation Library, CC0) als 3D-Asset hoch und wähle sie im NPC-Editor unter „Animationen leihen“ – dann läuft, greift an und fällt die Figur richtig.",
                    "Many packs ship figure and movements separately (Quaternius: “Compatible with the Universal Animation Library”). Upload the animation figure (e.g. the Universal Animation Library, CC0) as a 3D asset and pick it in the NPC editor under “Borrow animations” – then the figure walks, attacks and falls properly.");
            }
            else if (clips == 1)
            {
                col = Ws.Accent;
                head = Loc.Tr("Als NPC: geht, bewegt sich aber kaum – nur 1 Animation", "As an NPC: works, but barely moves – only 1 animation");
                body = Loc.Tr("Das Modell hat ein Skelett, aber nur eine Animation – die läuft dann für alles, auch beim Gehen und Angreifen. Besser: dieselbe Figur mit mehreren Animationen (Idle, Walk, Run, Attack) in einer GLB/FBX exportieren.",
                    "The model has a skeleton but only one animation – it plays for everything, even walking and attacking. Better: export the same figure with several animations (Idle, Walk, Run, Attack) in one GLB/FBX.");
            }
            else
            {
                col = new Color(0.60f, 0.60f, 0.60f);
                head = Loc.Tr("Als NPC: nur starr – keine Animationen", "As an NPC: static only – no animations");
                // The static text starts with a format-specific sentence, an OBJ explanation or
                // else an FBX hint, and then appends the advice shared by both.
                body = (isObj
                    ? Loc.Tr("OBJ-Dateien können keine Animationen enthalten. ", "OBJ files can't contain animations. ")
                    : Loc.Tr("Als FBX hochgeladen? Dann ging ein Skelett beim Import verloren – die GLB-Fassung hochladen. ",
                        "Uploaded as FBX? Then a skeleton got lost on import – upload the GLB version. "))
                    + Loc.Tr("Ohne Skelett und Animationen gleitet der NPC über den Boden, Treffer blitzen rot, beim Tod kippt er um. Für echte Bewegung: eine GLB/FBX mit Skelett und Animationen hochladen – kostenlose CC0-Figuren gibt es z. B. von Quaternius und Kenney.",
                        "Without a skeleton and animations the NPC glides over the ground, hits flash red, it tips over on death. For real movement: upload a GLB/FBX with a skeleton and animations – free CC0 figures e.g. from Quaternius and Kenney.");
            }
            return FitnessNote(x, y, w, col, head, body);
        }

        /// <summary>one banner with a coloured dot for an npc's fitness report</summary>
        private float FitnessNote(float x, float y, float w, Color c, string title, string text)
        {
            float y0 = y;
            // The dot is a 10px square with 5px rounding, which makes it a circle. It sits 6px
            // down so it lines up with the title's first line.
            Fill(new Rect(x, y + 6f, 10f, 10f), c, 5f);
            var t = St(F.Body, 13, Ws.Text, TextAnchor.UpperLeft, wrap: true);
            // The title is measured with its bold tags included, so the measured height matches
            // the drawn label. Both texts are indented by Gap and wrap in the remaining width.
            float th = Height(t, "<b>" + title + "</b>", w - Gap);
            Label(new Rect(x + Gap, y, w - Gap, th), "<b>" + title + "</b>", t); y += th + 2f;
            var b = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, wrap: true);
            float bh = Height(b, text, w - Gap);
            // The body starts 2px under the title, and 10px are added after it so stacked banners
            // don't touch.
            Label(new Rect(x + Gap, y, w - Gap, bh), text, b); y += bh + 10f;
            return y - y0;
        }

        // ------------------------------ npc form: kind ------------------------------

        /// <summary>the new character's kind: one big tile per behaviour, each landing on named dials and a sensible category</summary>
        private float NeStepKind(float bx, float by, float bw)
        {
            float y0 = by;
            // want is the kind the current record matches, and it decides which tile is drawn as
            // selected.
            var want = ArchetypeOf(_ne);
            // Four columns fit from 560px width up; narrower panels use three.
            int cols = bw >= 560f ? 4 : 3;
            float cw = (bw - 10f * (cols - 1)) / cols, ch = 86f;
            for (int i = 0; i < Archetypes.Length; i++)
            {
                var key = Archetypes[i];
                var r = new Rect(bx + (i % cols) * (cw + 10f), by + (i / cols) * (ch + 10f), cw, ch);
                bool on = want == key, hover = Hot(r);
                // While _neBodySrc is 1, the shooter tile is greyed out, shows "figure only"
                // instead of its subtitle, gets no hover fill, and ignores clicks.
                bool shooterNoBow = key == "shooter" && _neBodySrc == 1;
                var ac = ArchetypeColor(key);
                // The selected tile is filled with its kind's colour at 22% alpha and gets a 2px
                // outline in that colour.
                Fill(r, on ? new Color(ac.r, ac.g, ac.b, 0.22f) : hover && !shooterNoBow ? Ws.CardHover : Ws.Card, 12f);
                Stroke(r, on ? ac : hover ? Ws.Line : Ws.LineSoft, on ? 2f : 1f, 12f);
                IconAt(new Rect(r.center.x - 14f, r.y + 10f, 28f, 28f), ArchetypeIcon(key),
                    shooterNoBow ? Ws.Faint : on ? Color.Lerp(ac, Color.white, 0.4f) : Ws.Muted);
                Label(new Rect(r.x + 4f, r.y + 42f, r.width - 8f, 20f), ArchetypeName(key).ToUpperInvariant(),
                    St(F.Title, 13, shooterNoBow ? Ws.Faint : on ? Color.white : Ws.Text, TextAnchor.MiddleCenter));
                Label(new Rect(r.x + 4f, r.y + 60f, r.width - 8f, 22f),
                    shooterNoBow ? Loc.Tr("nur mit Figur", "figure only") : ArchetypeSub(key),
                    St(F.Body, 11, Ws.Muted, TextAnchor.MiddleCenter, wrap: true));
                // Clicking the tile that is already selected, or a disabled shooter tile, does
                // nothing.
                if (Click(r) && !on && !shooterNoBow)
                {
                    string pick = key;
                    Later(() =>
                    {
                        // remember what the old kind had set, so the readout can say what the new one kept or changed
                        var dlg = _ne.Dialog;
                        // The old values are saved before ApplyArchetype overwrites them, so the
                        // message can list old → new for each value that changed.
                        float oldHp = _ne.Hp, oldScale = _ne.Scale, oldDmg = _ne.Damage, oldSpeed = _ne.Speed;
                        ApplyArchetype(_ne, pick);
                        // a kind that can't talk (fighter, boss, shooter) parks the dialogue instead of silently
                        // eating it – switching back to a talking kind brings what was typed back
                        if (dlg != null && _ne.Dialog == null) _neDlgStash = dlg;
                        else if (_neDlgStash != null && NeCanTalk(pick))
                        {
                            // A stash is restored only when the new kind left the dialogue empty,
                            // or when the pick is "talker", where it replaces any dialogue the
                            // kind set. Restoring clears the stash, so it can't be restored twice.
                            if (_ne.Dialog == null || pick == "talker") { _ne.Dialog = _neDlgStash; _neDlgStash = null; }
                        }
                        var changed = new List<string>();
                        // Changes are found with Mathf.Approximately, so float noise isn't
                        // reported. Health and damage print without decimals, speed and size with
                        // one, e.g. "health 100 → 400, size 1.0× → 2.5×".
                        if (!Mathf.Approximately(oldHp, _ne.Hp)) changed.Add(Loc.Tr($"Leben {oldHp:0} → {_ne.Hp:0}", $"health {oldHp:0} → {_ne.Hp:0}"));
                        if (!Mathf.Approximately(oldDmg, _ne.Damage)) changed.Add(Loc.Tr($"Schaden {oldDmg:0} → {_ne.Damage:0}", $"damage {oldDmg:0} → {_ne.Damage:0}"));
                        if (!Mathf.Approximately(oldSpeed, _ne.Speed)) changed.Add(Loc.Tr($"Tempo {oldSpeed:0.0} → {_ne.Speed:0.0}", $"speed {oldSpeed:0.0} → {_ne.Speed:0.0}"));
                        if (!Mathf.Approximately(oldScale, _ne.Scale)) changed.Add(Loc.Tr($"Größe {oldScale:0.0}× → {_ne.Scale:0.0}×", $"size {oldScale:0.0}× → {_ne.Scale:0.0}×"));
                        string note = changed.Count > 0
                            ? Loc.Tr("Startwerte von „", "Starting values of “") + ArchetypeName(pick) + Loc.Tr("“: ", "”: ") + string.Join(", ", changed) + Loc.Tr(" – unter „Werte“ änderbar.", " – change them under “Values”.")
                            : null;
                        // When this switch put dialogue aside, a sentence about getting it back is
                        // added to the message, or becomes the whole message if no value changed.
                        if (dlg != null && _ne.Dialog == null)
                            note = (note != null ? note + " " : "") + Loc.Tr("Der Dialog ist beiseitegelegt – zurück auf eine redende Art holt ihn wieder.", "The dialogue is set aside – switch back to a talking kind to get it back.");
                        if (note != null) Say(note);
                        // The category follows the kind automatically until the user has set it by
                        // hand (_neCatTouched).
                        if (!_neCatTouched) _neCat = WorkshopNpcs.AutoCategory(_ne);
                    });
                }
            }
            by += ((Archetypes.Length + cols - 1) / cols) * (ch + 10f) + 4f;
            by += NoteText(bx, by, bw, Loc.Tr(
                "Die Art setzt Haltung, Verhalten und passende Startwerte – alles lässt sich unter „Werte“ feiner einstellen.",
                "The kind sets attitude, behaviour and sensible starting values – fine-tune everything under “Values”."));
            // This note is drawn on every pass while a stash exists and the record has no
            // dialogue. The note itself warns that the stash isn't saved.
            if (_neDlgStash != null && _ne.Dialog == null)
                by += NoteText(bx, by, bw, Loc.Tr(
                    "Dialog beiseitegelegt: Kämpfer, Schützen und Bosse reden nicht. Zurück auf Redner, Wanderer, Wächter oder Haustier holt ihn wieder (sonst wird er nicht gespeichert).",
                    "Dialogue set aside: fighters, shooters and bosses don’t talk. Switching back to Talker, Wanderer, Guard or Pet brings it back (otherwise it isn’t saved)."));
            return by - y0;
        }

        /// <summary>
        /// Any key not listed, including "injury", shows as Injury.
        /// </summary>
        private static string NeKindName(string k) => k switch
        {
            "poison" => Loc.Tr("Gift", "Poison"),
            "cold" => Loc.Tr("Kälte", "Cold"),
            "hot" => Loc.Tr("Hitze", "Heat"),
            "drowsy" => Loc.Tr("Müdigkeit", "Drowsy"),
            "spores" => Loc.Tr("Sporen", "Spores"),
            "curse" => Loc.Tr("Fluch", "Curse"),
            _ => Loc.Tr("Verletzung", "Injury"),
        };

        /// <summary>
        /// Any projectile key not listed shows as Stone.
        /// </summary>
        private static string NeProjectileName(string p) => p switch
        {
            "arrow" => Loc.Tr("Pfeil", "Arrow"),
            "bolt" => Loc.Tr("Bolzen", "Bolt"),
            "bullet" => Loc.Tr("Kugel", "Bullet"),
            "spell" => Loc.Tr("Zauber", "Spell"),
            _ => Loc.Tr("Stein", "Stone"),
        };

        // ------------------------------ npc form: values ------------------------------

        /// <summary>the new character's numbers: health and armour, what it dishes out, how fast and how far
        /// it goes, what a pet does, plus the ranged and boss groups where they apply</summary>
        private float NeStepValues(float bx, float by, float bw)
        {
            // Each value follows the same steps: copy the field into v, let SliderRow draw and
            // update v while adding its height to by, then write a rounded v back to the record.
            float y0 = by;
            var t = _ne; float v;
            v = t.Hp; by += SliderRow(bx, by, bw, Loc.Tr("Lebenspunkte", "Health"), ref v, 10f, 2000f, "ne_hp", f => $"{f:0}", false);
            // Health snaps to tens, e.g. 237 becomes 240.
            t.Hp = Mathf.Round(v / 10f) * 10f;
            // Armour is stored as a fraction but edited as a percentage from 0 to 90. A slider
            // value of 35.4 rounds to 35 and is stored as 0.35.
            v = t.Armor * 100f; by += SliderRow(bx, by, bw, Loc.Tr("Rüstung", "Armour"), ref v, 0f, 90f, "ne_armor", f => $"{f:0} %", false);
            t.Armor = Mathf.Round(v) / 100f;

            // what it dishes out – for anyone not friendly, and for pets
            if (t.Faction != "friendly" || t.Brain == "pet")
            {
                by += 6f; Caps(new Rect(bx, by, bw, 16f), Loc.Tr("Angriff", "Attack")); by += 22f;
                v = t.Damage; by += SliderRow(bx, by, bw, Loc.Tr("Schaden", "Damage"), ref v, 0f, 100f, "ne_dmg", f => $"{f:0}", false);
                t.Damage = Mathf.Round(v);
                // ChipFlow returns dk as the chip choice, and only a non-negative dk is written
                // back. Chips light up by comparing with DamageKind, where a null DamageKind
                // counts as "injury".
                int dk;
                by += ChipFlow(new Rect(bx, by, bw, 70f), NeKinds.Select(NeKindName).ToList(), i => (t.DamageKind ?? "injury") == NeKinds[i], out dk) + 8f;
                if (dk >= 0) t.DamageKind = NeKinds[dk];
                v = t.Cooldown; by += SliderRow(bx, by, bw, Loc.Tr("Pause zwischen Angriffen", "Pause between attacks"), ref v, 0.3f, 5f, "ne_cd", f => $"{f:0.0} s", false);
                // The cooldown is kept to tenths of a second within 0.3–5 s.
                t.Cooldown = Mathf.Round(v * 10f) / 10f;
                // The melee reach slider is hidden for the ranged brain.
                if (t.Brain != "ranged")
                {
                    v = t.AttackRange; by += SliderRow(bx, by, bw, Loc.Tr("Reichweite (Nahkampf)", "Reach (melee)"), ref v, 0.8f, 5f, "ne_reach", f => $"{f:0.0} m", false);
                    t.AttackRange = Mathf.Round(v * 10f) / 10f;
                }
                v = t.Knockback; by += SliderRow(bx, by, bw, Loc.Tr("Rückstoß", "Knockback"), ref v, 0f, 40f, "ne_kb", f => $"{f:0}", false);
                t.Knockback = Mathf.Round(v);
                v = t.Stun; by += SliderRow(bx, by, bw, Loc.Tr("Taumeln", "Stun"), ref v, 0f, 3f, "ne_stun", f => $"{f:0.0} s", false);
                t.Stun = Mathf.Round(v * 10f) / 10f;
            }

            by += 6f; Caps(new Rect(bx, by, bw, 16f), Loc.Tr("Bewegung & Sinne", "Movement & senses")); by += 22f;
            // the speed dials only show while the body animations are the model's own
            if (_neBodySrc == 0)
            {
                v = t.Speed; by += SliderRow(bx, by, bw, Loc.Tr("Tempo (rennen)", "Speed (run)"), ref v, 1f, 10f, "ne_speed", f => $"{f:0.0} m/s", false);
                // Run and walk speed are both kept to tenths of a metre per second.
                t.Speed = Mathf.Round(v * 10f) / 10f;
                v = t.WalkSpeed; by += SliderRow(bx, by, bw, Loc.Tr("Tempo (gehen)", "Speed (walk)"), ref v, 0.5f, 4f, "ne_walk", f => $"{f:0.0} m/s", false);
                t.WalkSpeed = Mathf.Round(v * 10f) / 10f;
            }
            // Spotting distance and give-up distance only apply to hostile NPCs.
            if (t.Faction == "hostile")
            {
                v = t.Aggro; by += SliderRow(bx, by, bw, Loc.Tr("Sieht Spieler ab", "Spots players from"), ref v, 4f, 60f, "ne_aggro", f => $"{f:0} m", false);
                t.Aggro = Mathf.Round(v);
                // Slider positions below 1 read "never", and rounding stores them as 0 m; e.g. 0.4
                // becomes 0.
                v = t.Leash; by += SliderRow(bx, by, bw, Loc.Tr("Gibt auf nach", "Gives up after"), ref v, 0f, 150f, "ne_leash", f => f < 1f ? Loc.Tr("nie", "never") : $"{f:0} m", false);
                t.Leash = Mathf.Round(v);
            }
            // Follow distance and the fights-along checkbox only appear for the pet brain.
            if (t.Brain == "pet")
            {
                v = t.Follow; by += SliderRow(bx, by, bw, Loc.Tr("Folgt im Abstand", "Follows at"), ref v, 1f, 8f, "ne_follow", f => $"{f:0.0} m", false);
                t.Follow = Mathf.Round(v * 10f) / 10f;
                bool kmp = t.PetFights; by += CheckRow(bx, by, bw, Loc.Tr("Kämpft mit (greift Gegner nahe dem Besitzer an)", "Fights along (attacks enemies near its owner)"), ref kmp);
                t.PetFights = kmp;
            }
            bool hb = t.HealthBar; by += CheckRow(bx, by, bw, Loc.Tr("Lebensbalken über dem Kopf", "Health bar above the head"), ref hb);
            t.HealthBar = hb;
            // The ranged and boss groups are added only when they apply, each with 6px of space
            // above and below.
            if (t.Brain == "ranged") by += NeRanged(bx, by + 6f, bw) + 6f;
            if (t.Boss != null) by += NeBoss(bx, by + 6f, bw) + 6f;
            return by - y0;
        }
    }
}
