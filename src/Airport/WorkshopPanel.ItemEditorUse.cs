/*
 * Draws the model, effect and values steps of the item editor, along with the 3D asset picker and
 * the melee and consume sub-editors they use. Most drawing methods take a position and width, draw
 * immediate-mode controls and return the height they used, so callers add that to a running y;
 * each step body keeps its start y in from and returns by minus from. The model step works through
 * shared fields: _ieEntry, _ieModelSource, _ieModel, _iePickModel and _ie, plus _ieAwaitAsset and
 * _ieAwaitPick while an online asset is being fetched. Picking an effect card calls SetUse, which
 * prepares that kind's config, category and hold. The values step then shows the editor that
 * matches d.UseKind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Online;
using UnityEngine;
using System.Runtime.CompilerServices;
using Steamworks;

namespace LorviNex.Airport
{
    /// <summary>Items – Editor.</summary>
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        #region Anlegen – Item

        /// <summary>Modell – eigenes 3D-Asset oder das Aussehen aus dem Spiel.</summary>
        private float EditorStepModel(float x, float y, float w)
        {
            return Step("ie1", x, y, w, 1, Loc.Tr("Modell", "Model"), (bx, by, bw) =>
            {
                float from = by;
                // With an existing entry the model cannot change, so the step shows only a summary
                // row and reports a fixed height of 70.
                if (_ieEntry != null)
                {
                    ModelRowInfo(bx, by, bw, _ieEntry.Title, _ieEntry.Def.Model,
                        WorkshopItems.ThumbOf(_ieEntry) ?? WorkshopItems.IconOf(_ieEntry),
                        Loc.Tr("Modell dieses Items (fest).", "This item’s model (fixed)."));
                    return 70f;
                }

                // Only a non-negative result that differs from the current source is stored, so a
                // frame without a click leaves _ieModelSource as it is.
                int src = Segmented(new Rect(bx, by, Mathf.Min(bw, 460f), 34f),
                    new[] { Loc.Tr("Eigenes 3D-Asset", "Own 3D asset"), Loc.Tr("Aussehen aus dem Spiel", "Look from the game") }, _ieModelSource);
                if (src >= 0 && src != _ieModelSource) _ieModelSource = src;

                by += 46f;
                // Source 1 hands the rest of the step to GameModelStep and adds its height to the
                // 46 already used by the switcher row.
                if (_ieModelSource == 1) return by - from + GameModelStep(bx, by, bw);

                // Once a model is chosen, a summary row replaces the picker. Setting _iePickModel
                // through the button makes this condition false, so the picker comes back while
                // the chosen model stays in _ieModel.
                if (_ieModel != null && !_iePickModel)
                {
                    ModelRowInfo(bx, by, bw, _ieModel.Title, _ieModel.Ext + " · " + SizeText(_ieModel.Size),
                        ThumbFor(_ieModel), Loc.Tr("von " + TerminalText.Esc(_ieModel.Creator), "by " + TerminalText.Esc(_ieModel.Creator)));
                    if (Button(new Rect(bx + bw - 170f, by + 14f, 170f, 34f), Loc.Tr("Anderes Modell", "Other model"), Btn.Secondary, Icon.Cube))
                        Later(() => _iePickModel = true);
                    return by - from + 70f;
                }

                by += AssetPicker(bx, by, bw, "iepick", a =>
                {
                    // The picker callback stores the model and closes the picker. It also copies
                    // the asset title when the item has no title of its own, so a title the user
                    // already typed is kept.
                    _ieModel = a;
                    _iePickModel = false;
                    if (string.IsNullOrWhiteSpace(_ie.Title)) _ie.Title = a.Title;
                    // Bringt das Modell schon eine Greifposition mit, übernimmt das Item sie.
                    if (a.Origin != null && (_ie.Origin == null || _ie.Origin.Empty))
                    {
                        // The origin is cloned, so later edits to the item's grab position do not
                        // change the asset's origin. An existing non-empty item origin is never
                        // overwritten.
                        _ie.Origin = a.Origin.Clone();
                        // The source label is only set when the asset reports OriginOk; otherwise
                        // it is cleared even though the origin was still copied.
                        _ieOriginFrom = a.OriginOk ? Loc.Tr("dem 3D-Asset", "the 3D asset") : null;
                    }
                });

                by += 8f;
                // Upload sits below the picker, and its height is included in the returned total,
                // so the step grows by 50 for the button row.
                if (Button(new Rect(bx, by, 250f, 36f), Loc.Tr("Neues 3D-Asset hochladen", "Upload a new 3D asset"), Btn.Ghost, Icon.Upload))
                    Later(StartUpload);
                by += 42f;
                return by - from;
            });
        }

        private void ModelRowInfo(float x, float y, float w, string title, string sub, Texture thumb, string hint)
        {
            // Draws a 104×60 thumbnail, or a centred cube icon when no texture is given, with
            // three text lines to its right.
            var rr = new Rect(x, y, 104f, 60f);
            Fill(rr, Ws.Studio, 8f);
            if (thumb != null) Image(rr, thumb, 8f, ScaleMode.ScaleAndCrop);
            else IconAt(new Rect(rr.center.x - 16f, rr.center.y - 16f, 32f, 32f), Icon.Cube, Ws.Muted);
            // Text width is w minus 300, so labels end 182 before the right edge. This keeps them
            // clear of the 170-wide button that EditorStepModel places there.
            Label(new Rect(rr.xMax + 14f, y + 2f, w - 300f, 22f), "<b>" + TerminalText.Esc(title) + "</b>", St(F.Body, 15, Ws.Text));
            // A null subtitle is drawn as an empty line, so the hint row keeps its position.
            Label(new Rect(rr.xMax + 14f, y + 24f, w - 300f, 18f), TerminalText.Esc(sub ?? ""), St(F.Body, 12, Ws.Muted));
            Label(new Rect(rr.xMax + 14f, y + 42f, w - 300f, 18f), hint, St(F.Body, 12, Ws.Faint));
        }

        /// <summary>Waehlt ein 3D-Asset – eigene, abonnierte und online gefundene.</summary>
        private float AssetPicker(float x, float y, float w, string id, Action<WorkshopAssets.Item> pick)
        {
            float from = y;
            OnlineCatalog.Touch("asset");
            _iePickFilter = Field(new Rect(x, y, w, 34f), _iePickFilter, id + "_q", Loc.Tr("3D-Assets durchsuchen …", "Search 3D assets …"), Icon.Search);
            y += 44f;

            // The trimmed query filters title, id and every tag through Has; an empty query shows
            // every asset. Assets with neither a local File nor an online-only flag are always
            // left out.
            string q = _iePickFilter.Trim();
            // Sort order: own assets first, then subscribed ones, then local before online-only,
            // then title ignoring case. For example, an own asset "Zebra" still comes before a
            // subscribed "Apple".
            var list = AssetsAll.Where(a => (a.File != null || a.OnlineOnly) && (q.Length == 0
                    || Has(a.Title, q) || Has(a.Id, q) || a.Tags.Any(t => Has(t, q))))
                .OrderByDescending(a => a.Mine).ThenByDescending(a => a.Subscribed)
                .ThenBy(a => a.OnlineOnly ? 1 : 0).ThenBy(a => a.Title, StringComparer.OrdinalIgnoreCase).ToList();

            // The empty message tells apart having no assets at all from a query that matched
            // nothing, and it reserves 44 in height either way.
            if (list.Count == 0)
            {
                Label(new Rect(x, y, w, 40f), AssetsAll.Count == 0 ? Loc.Tr("Noch keine 3D-Assets – erst eins hochladen.", "No 3D assets yet – upload one first.") : Loc.Tr("Nichts gefunden.", "Nothing found."),
                    St(F.Hand, 17, Ws.Muted, TextAnchor.MiddleLeft));
                return y + 44f - from;
            }

            // Columns follow the width, from 2 to 6. For example, w = 620 gives floor(630 / 150) =
            // 4 columns, cellW = (620 − 30) / 4 = 147.5 and cellH = 147.5 × 0.56 + 40 ≈ 122.6.
            int cols = Mathf.Clamp(Mathf.FloorToInt((w + 10f) / 150f), 2, 6);
            float cellW = (w - 10f * (cols - 1)) / cols;
            float cellH = cellW * 0.56f + 40f;
            // At most four rows are drawn, for example 16 cards with 4 columns; the rest are only
            // counted in the note below.
            int shown = Mathf.Min(list.Count, cols * 4);
            for (int i = 0; i < shown; i++)
            {
                var a = list[i];
                var r = new Rect(x + (i % cols) * (cellW + 10f), y + (i / cols) * (cellH + 10f), cellW, cellH);
                bool hot = Hot(r);
                Fill(r, hot ? Ws.CardHover : Ws.Card, 10f);
                var th = new Rect(r.x, r.y, r.width, cellW * 0.56f);
                var t = ThumbFor(a);
                if (t != null) ImageTop(th, t, 10f); else IconAt(new Rect(th.center.x - 16f, th.center.y - 16f, 32f, 32f), Icon.Cube, Ws.Muted);
                Label(new Rect(r.x + 8f, th.yMax + 4f, r.width - 16f, 18f), "<b>" + TerminalText.Esc(Clip(a.Title, 22)) + "</b>", St(F.Body, 12, Ws.Text));
                // A card counts as loading when it is online-only and its remote id matches the
                // asset being fetched; its status line then reads downloading instead of owner or
                // creator.
                bool loading = a.OnlineOnly && _ieAwaitAsset != null && Eq(a.Remote.Id, _ieAwaitAsset);
                Label(new Rect(r.x + 8f, th.yMax + 20f, r.width - 16f, 16f), loading ? Loc.Tr("lädt …", "downloading …")
                        : a.Mine ? Loc.Tr("deins", "yours") : a.Subscribed ? Loc.Tr("abonniert", "subscribed") : a.OnlineOnly ? Loc.Tr("online · " + TerminalText.Esc(a.Creator), "online · " + TerminalText.Esc(a.Creator)) : TerminalText.Esc(a.Creator),
                    St(F.Body, 11, a.OnlineOnly ? Ws.Blue : Ws.Faint));
                if (hot) Stroke(r, Ws.Accent, 1.5f, 10f);
                if (Click(r))
                {
                    // Clicking a card that is already downloading is ignored, so the same asset is
                    // not requested twice.
                    if (loading) continue;
                    var sel = a;
                    // Nur online gefunden heisst: erst holen, dann wählen.
                    if (sel.OnlineOnly)
                    {
                        // An online-only asset is not passed to pick right away. Its id and the
                        // callback are stored in _ieAwaitAsset and _ieAwaitPick, and a download is
                        // started instead.
                        Later(() => { _ieAwaitAsset = sel.Remote.Id; _ieAwaitPick = pick; StartRemoteDownload(sel.Remote, false); });
                        continue;
                    }
                    Later(() => pick(sel));
                }
            }

            // The row count rounds up. For example, 10 shown cards in 4 columns take 3 rows of
            // cellH + 10.
            y += ((shown + cols - 1) / cols) * (cellH + 10f);
            if (list.Count > shown)
            {
                // The overflow note reports how many matches were cut off by the four-row limit,
                // for example 23 matches with 16 shown gives 7.
                Label(new Rect(x, y, w, 20f), Loc.Tr($"… und {list.Count - shown} weitere – Suche eingrenzen.", $"… and {list.Count - shown} more – narrow the search."), St(F.Body, 12, Ws.Faint));
                y += 24f;
            }
            return y - from;
        }

        private float EditorStepUse(float x, float y, float w, Build.Items.ItemDef d)
        {
            return Step("ie2", x, y, w, 2, Loc.Tr("Wirkung & Kategorie", "Effect & category"), (bx, by, bw) =>
            {
                float from = by;
                // Five cards per row need at least 640 width; narrower steps fall back to three.
                // The card width splits the remaining width after the 10-wide gaps.
                int cols = bw >= 640f ? 5 : 3;
                float cw = (bw - 10f * (cols - 1)) / cols;
                float ch = 88f;
                var uses = Build.Items.ItemDef.Uses;
                for (int i = 0; i < uses.Length; i++)
                {
                    string u = uses[i];
                    var r = new Rect(bx + (i % cols) * (cw + 10f), by + (i / cols) * (ch + 10f), cw, ch);
                    // The card that matches d.UseKind is tinted with its use colour at 0.22 alpha
                    // and drawn with a 2-wide outline.
                    bool on = d.UseKind == u;
                    bool hot = Hot(r);
                    var col = UseColor(u);
                    Fill(r, on ? new Color(col.r, col.g, col.b, 0.22f) : hot ? Ws.CardHover : Ws.Card, 12f);
                    Stroke(r, on ? col : (hot ? Ws.Line : Ws.LineSoft), on ? 2f : 1f, 12f);
                    IconAt(new Rect(r.center.x - 15f, r.y + 12f, 30f, 30f), UseIcon(u), on ? Color.Lerp(col, Color.white, 0.4f) : Ws.Muted);
                    Label(new Rect(r.x + 4f, r.y + 46f, r.width - 8f, 20f), Build.Items.ItemDef.UseText(u).ToUpperInvariant(), St(F.Title, 14, on ? Color.white : Ws.Text, TextAnchor.MiddleCenter));
                    // The tip is picked by use name; any name other than the four listed gets the
                    // light/decor/collect tip.
                    string tip = u == "consume" ? Loc.Tr("essen, trinken, heilen", "eat, drink, heal") : u == "melee" ? Loc.Tr("stechen, hauen", "stab, strike") : u == "ranged" ? Loc.Tr("Pfeile, Kugeln", "arrows, bullets") : u == "throw" ? Loc.Tr("treffen, sprengen", "hit, blast") : Loc.Tr("Licht, Deko, Sammeln", "light, decor, collect");
                    Label(new Rect(r.x + 4f, r.y + 64f, r.width - 8f, 20f), tip, St(F.Body, 11, Ws.Muted, TextAnchor.MiddleCenter, true));
                    // Clicking the active card does nothing, so SetUse only runs on a real change
                    // of kind.
                    if (Click(r) && !on) SetUse(d, u);
                }
                by += ((uses.Length + cols - 1) / cols) * (ch + 10f) + 8f;

                Caps(new Rect(bx, by, bw, 16f), Loc.Tr("Kategorie", "Category"));
                by += 22f;
                string[] cats = Build.Items.ItemCategories.All;
                by += ChipFlow(new Rect(bx, by, bw, 100f), cats.Select(Build.Items.ItemCategories.Display).ToList(),
                    i => cats[i] == d.Category, out int cpick, 28f, i => ItemCatColor(cats[i])) + 6f;
                // A negative cpick means no chip was clicked this frame, and the category stays
                // unchanged.
                if (cpick >= 0) d.Category = cats[cpick];
                return by - from;
            });
        }

        /// <summary>Gibt dem Item die Eigenschaften seiner Art (Essen gibt Essen).</summary>
        private static void SetUse(Build.Items.ItemDef d, string use)
        {
            d.Use = use;
            // An existing config for the new kind is reused rather than replaced, and the configs
            // of other kinds are not cleared, so switching away and back keeps earlier values.
            if (use == "consume")
            {
                d.ConsumeCfg = d.ConsumeCfg ?? new Build.Items.ConsumeDef();
                // Consume only moves items out of weapon, throw or misc categories. For example,
                // an item in "Heilung" stays there when switched to consume.
                if (d.Category is "Waffen" or "Werfen & Spielen" or "Sonstiges") d.Category = "Essen & Trinken";
            }
            else if (use == "melee")
            {
                d.MeleeCfg = d.MeleeCfg ?? new Build.Items.MeleeDef();
                d.Category = "Waffen";
                // Melee always sets "Waffen"; a rifle hold becomes one-handed, and other holds are
                // kept.
                if (d.Hold == "rifle") d.Hold = "onehand";
            }
            else if (use == "ranged")
            {
                d.RangedCfg = d.RangedCfg ?? new Build.Items.RangedDef();
                d.Category = "Waffen";
                // Ranged always forces both the weapon category and the rifle hold.
                d.Hold = "rifle";
            }
            else if (use == "throw")
            {
                d.ThrowCfg = d.ThrowCfg ?? new Build.Items.ThrowDef();
                // Throw moves items out of food, healing and misc into "Werfen & Spielen"; weapons
                // keep their category.
                if (d.Category is "Essen & Trinken" or "Heilung" or "Sonstiges") d.Category = "Werfen & Spielen";
            }
            else if (d.Category == "Waffen") d.Category = "Sonstiges";
        }

        private float EditorStepSettings(float x, float y, float w, Build.Items.ItemDef d)
        {
            return Step("ie3", x, y, w, 3, Loc.Tr("Werte", "Values"), (bx, by, bw) =>
            {
                float from = by;
                switch (d.UseKind)
                {
                    // Each case creates the missing config on demand with ??=-style assignment, so
                    // the editors below never receive null.
                    case "consume": by += ConsumeSettings(bx, by, bw, d.ConsumeCfg ?? (d.ConsumeCfg = new Build.Items.ConsumeDef())); break;
                    case "melee": by += MeleeSettings(bx, by, bw, d.MeleeCfg ?? (d.MeleeCfg = new Build.Items.MeleeDef())); break;
                    case "ranged": by += RangedSettings(bx, by, bw, d.RangedCfg ?? (d.RangedCfg = new Build.Items.RangedDef())); break;
                    case "throw": by += ThrowSettings(bx, by, bw, d.ThrowCfg ?? (d.ThrowCfg = new Build.Items.ThrowDef())); break;
                    // Kinds without an editor get an explanation instead. Its text depends on
                    // whether a light config already exists.
                    default:
                        Label(new Rect(bx, by, bw, 44f), d.LightCfg != null
                                ? Loc.Tr("Ohne Wirkung – das Licht unten ist seine Aufgabe (Taschenlampe, Laterne). Man kann es halten, werfen und sammeln.", "No effect – the light below is its job (flashlight, lantern). It can be held, thrown and collected.")
                                : Loc.Tr("Ohne Wirkung – man kann es halten, werfen, verstecken und sammeln. Für Deko, Quest-Gegenstände oder Trophäen. Unten lässt es sich zum Leuchten bringen.", "No effect – it can be held, thrown, hidden and collected. For decor, quest items or trophies. Below you can make it glow."),
                            St(F.Body, 13, Ws.Muted, TextAnchor.UpperLeft, true));
                        by += 48f;
                        break;
                }
                by += LightSettings(bx, by, bw, d);

                string sum = TerminalText.Esc(d.Summary());
                // The summary wraps, so its height is measured with the same style first; the
                // label then fits and the step grows by that height plus 8.
                float sh = Height(St(F.Hand, 17, Ws.Accent, TextAnchor.UpperLeft, true), sum, bw);
                Label(new Rect(bx, by + 4f, bw, sh), sum, St(F.Hand, 17, Ws.Accent, TextAnchor.UpperLeft, true));
                by += sh + 8f;
                return by - from;
            });
        }

        private float ConsumeSettings(float x, float y, float w, Build.Items.ConsumeDef c)
        {
            float from = y;
            Caps(new Rect(x, y, w, 16f), Loc.Tr("Wie verbraucht man es?", "How is it used?"));
            y += 22f;
            string[] anims = { "eat", "drink", "heal" };
            // Array.IndexOf gives −1 when c.Anim is not one of the three names, so no segment is
            // shown as selected.
            int aPick = Segmented(new Rect(x, y, Mathf.Min(w, 420f), 34f), new[] { Loc.Tr("Essen", "Eat"), Loc.Tr("Trinken", "Drink"), Loc.Tr("Anwenden (Verband)", "Apply (bandage)") }, Array.IndexOf(anims, c.Anim));
            if (aPick >= 0 && anims[aPick] != c.Anim)
            {
                c.Anim = anims[aPick];
                // Switching to heal raises a duration below 2 s to 3 s; eat and drink keep the
                // current time.
                if (c.Anim == "heal" && c.Time < 2f) c.Time = 3f;
            }
            y += 46f;

            y += SliderRow(x, y, w, Loc.Tr("Dauer", "Duration"), ref c.Time, 0.2f, 8f, "ie_ctime", v => $"{v:0.0} s");
            // Portions is an int, but SliderRow takes a float by ref, so a temporary float is
            // edited and rounded back. For example, 3.6 is stored as 4.
            float ports = c.Portions;
            y += SliderRow(x, y, w, Loc.Tr("Portionen", "Portions"), ref ports, 1f, 10f, "ie_cport", v => Mathf.RoundToInt(v) == 1 ? Loc.Tr("auf einmal", "all at once") : $"{Mathf.RoundToInt(v)}×");
            c.Portions = Mathf.RoundToInt(ports);

            y += 10f;
            Caps(new Rect(x, y, w, 16f), Loc.Tr("Zustände – links heilt/stillt, rechts verursacht", "Conditions – left heals/fills, right causes"));
            y += 24f;
            foreach (var key in Build.Items.ItemDef.StatusKeys)
            {
                // A missing status key starts at 0. Sliders run from −1 to 1; negative values heal
                // or fill and positive ones cause the condition.
                float v = c.Status.TryGetValue(key, out float cur) ? cur : 0f;
                y += SliderRow(x, y, w, StatusLabel(key), ref v, -1f, 1f, "ie_cs_" + key, SignedText(key), true);
                // Values within 0.02 of zero snap to 0 and are removed from the dictionary; others
                // are rounded to two decimals, so 0.347 becomes 0.35.
                v = Mathf.Abs(v) < 0.02f ? 0f : Mathf.Round(v * 100f) / 100f;
                if (v == 0f) c.Status.Remove(key); else c.Status[key] = v;
            }
            y += SliderRow(x, y, w, Loc.Tr("Extra-Ausdauer", "Extra stamina"), ref c.ExtraStamina, 0f, 1f, "ie_cstam", v => v < 0.01f ? "–" : "+" + Build.Items.ItemDef.Pct(v));
            y += 10f;
            y += EffectsEditor(x, y, w, c.Effects, "ie_cfx", false);
            // The note follows the effects editor, so it reacts to effect and status changes made
            // in the same frame.
            y += DrowsyNote(x, y, w, c.Status, c.Effects);
            return y - from;
        }

        /// <summary>Ehrliche Zeile unter dem Verbrauchen: das Tempo wirkt wie der Energy-Drink und vertreibt die Müdigkeit, darum kommt sie erst nach dem Schub.</summary>
        private float DrowsyNote(float x, float y, float w, Dictionary<string, float> status, List<Build.Items.EffectDef> effects)
        {
            // The note only appears when the effects give a positive drowsy delay and Drowsy is a
            // positive status; otherwise it takes no height.
            float delay = Build.Items.ForgeEffects.DrowsyDelay(effects);
            if (delay <= 0f || status == null || !status.TryGetValue("Drowsy", out float d) || d <= 0f) return 0f;

            string text = Loc.Tr($"Tempo wirkt wie der Energy-Drink und vertreibt Müdigkeit. Die Müdigkeit (+{Build.Items.ItemDef.Pct(d)}) kommt darum erst nach dem Schub – nach {delay:0.#} s.", $"Speed works like the energy drink and drives drowsiness away. So the drowsiness (+{Build.Items.ItemDef.Pct(d)}) only hits after the boost – after {delay:0.#} s.");
            var sty = St(F.Body, 12, Ws.Text, TextAnchor.MiddleLeft, true);
            // The box is at least 34 high; taller text is measured at w − 44, the width left after
            // the icon, plus 14 padding.
            float bh = Mathf.Max(34f, Height(sty, text, w - 44f) + 14f);
            var rr = new Rect(x, y + 4f, w, bh);
            Fill(rr, new Color(1f, 0.8f, 0.3f, 0.12f), 8f);
            IconAt(new Rect(rr.x + 10f, rr.y + (bh - 16f) / 2f, 16f, 16f), Icon.Spark, Ws.Accent);
            Label(new Rect(rr.x + 34f, rr.y, w - 44f, bh), text, sty);
            // The returned height includes the 4 top offset and a 6 gap below the box.
            return bh + 10f;
        }

        private static string StatusLabel(string key)
        {
            string s = Build.Items.ItemDef.StatusName(key);
            // Only the first character of the status name is uppercased; the rest is kept as
            // given.
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        private static Func<float, string> SignedText(string key)
        {
            // The returned formatter captures key. Near-zero values show a dash; negative values
            // read "fills" for Hunger and "heals" for every other key; positive values get a plus
            // sign.
            return v => Mathf.Abs(v) < 0.02f ? "–" : (v < 0f ? (key == "Hunger" ? Loc.Tr("stillt ", "fills ") : Loc.Tr("heilt ", "heals ")) + Build.Items.ItemDef.Pct(v) : "+" + Build.Items.ItemDef.Pct(v));
        }

        private float MeleeSettings(float x, float y, float w, Build.Items.MeleeDef m)
        {
            float from = y;
            Caps(new Rect(x, y, w, 16f), Loc.Tr("Wie greift man an?", "How does it attack?"));
            y += 22f;
            // Despite its name, cols holds a card width: three cards with two 10-wide gaps. For
            // example, w = 620 gives (620 − 20) / 3 = 200 per card.
            int cols = (int)((w - 20f) / 3f);
            string[] mot = { "stab", "slash", "swing" };
            string[] motNames = { Loc.Tr("Stechen", "Stab"), Loc.Tr("Schneiden", "Slash"), Loc.Tr("Schwingen", "Swing") };
            string[] motTips =
            {
                Loc.Tr("Lanze, Speer, Dolch – gerade nach vorn, schmal", "Lance, spear, dagger – straight ahead, narrow"),
                Loc.Tr("Messer, Schwert – waagerecht, breit", "Knife, sword – sideways, wide"),
                Loc.Tr("Axt, Hammer, Keule – von oben, kräftig", "Axe, hammer, club – overhead, heavy"),
            };
            for (int i = 0; i < 3; i++)
            {
                var r = new Rect(x + i * (cols + 10f), y, cols, 78f);
                bool on = m.Motion == mot[i];
                bool hot = Hot(r);
                Fill(r, on ? new Color(0.88f, 0.38f, 0.3f, 0.22f) : (hot ? Ws.CardHover : Ws.Card), 10f);
                Stroke(r, on ? UseColor("melee") : Ws.LineSoft, on ? 2f : 1f, 10f);
                MotionArt(new Rect(r.x + 10f, r.y + 12f, 44f, 44f), mot[i], on);
                Label(new Rect(r.x + 62f, r.y + 10f, r.width - 70f, 22f), motNames[i].ToUpperInvariant(), St(F.Title, 15, on ? Color.white : Ws.Text));
                Label(new Rect(r.x + 62f, r.y + 32f, r.width - 70f, 42f), motTips[i], St(F.Body, 11, Ws.Muted, TextAnchor.UpperLeft, true));
                if (Click(r) && !on)
                {
                    m.Motion = mot[i];
                    // Choosing a motion resets range and cooldown to that motion's preset,
                    // overwriting earlier slider values. Swing also raises knockback to at least
                    // 25; stab is 2.8 m / 0.6 s, swing and slash are 2.2 m with 1.1 s and 0.7 s.
                    if (m.Motion == "stab") { m.Range = 2.8f; m.Cooldown = 0.6f; }
                    else if (m.Motion == "swing") { m.Range = 2.2f; m.Cooldown = 1.1f; if (m.Knockback < 25f) m.Knockback = 25f; }
                    else { m.Range = 2.2f; m.Cooldown = 0.7f; }
                }
            }
            // 90 is the 78-high card row plus a 12 gap.
            y += 90f;

            // Damage runs from 0 to 1 and shows "none" below 0.005. NpcDamageHint is drawn right
            // under it and adds its own height.
            y += SliderRow(x, y, w, Loc.Tr("Schaden (Verletzung)", "Damage (injury)"), ref m.Damage, 0f, 1f, "ie_md", v => v < 0.005f ? Loc.Tr("keiner", "none") : Build.Items.ItemDef.Pct(v));
            y += NpcDamageHint(x, y, w, m.Damage);
            y += SliderRow(x, y, w, Loc.Tr("Rückstoß", "Knockback"), ref m.Knockback, 0f, 80f, "ie_mk", v => v < 0.5f ? "–" : $"{v:0}");
            y += SliderRow(x, y, w, Loc.Tr("Umwerfen", "Knock down"), ref m.Fall, 0f, 5f, "ie_mf", v => v < 0.05f ? Loc.Tr("nein", "no") : $"{v:0.0} s");
            y += SliderRow(x, y, w, Loc.Tr("Reichweite", "Reach"), ref m.Range, 0.8f, 5f, "ie_mr", v => $"{v:0.0} m");
            y += SliderRow(x, y, w, Loc.Tr("Abklingzeit", "Cooldown"), ref m.Cooldown, 0.2f, 3f, "ie_mc", v => $"{v:0.00} s");

            y += 8f;
            y += HitStatus(x, y, w, m.Status, "ie_ms");
            // Status and effects editors are added below the sliders; the melee effects editor is
            // called with true, while the consume one passes false.
            y += EffectsEditor(x, y, w, m.Effects, "ie_mfx", true);
            return y - from;
        }

        private void MotionArt(Rect r, string motion, bool on)
        {
            // The active motion gets a lightened melee colour and the others are muted, matching
            // the selected card's highlight.
            var col = on ? Color.Lerp(UseColor("melee"), Color.white, 0.35f) : Ws.Muted;
            Fill(r, new Color(0, 0, 0, 0.2f), 8f);
            // Ein Pfeil oder ein Kreis sagt es auf einen Blick – die Worte stehen in der Beschreibung.
            switch (motion)
            {
                case "stab":
                    // Stab draws a horizontal bar ending in a right chevron, inset so the chevron
                    // fits inside the 44-wide box.
                    Fill(new Rect(r.x + 8f, r.center.y - 2f, r.width - 18f, 4f), col, 2f);
                    IconAt(new Rect(r.xMax - 18f, r.center.y - 8f, 16f, 16f), Icon.ChevR, col);
                    break;
                case "swing":
                    IconAt(new Rect(r.x + 6f, r.y + 6f, r.width - 12f, r.height - 12f), Icon.Rotate, col);
                    IconAt(new Rect(r.center.x - 7f, r.yMax - 16f, 14f, 14f), Icon.ChevDown, col);
                    break;
                // Every motion other than stab and swing, including slash, uses the throw icon.
                default:
                    IconAt(new Rect(r.x + 6f, r.y + 6f, r.width - 12f, r.height - 12f), Icon.Throw, col);
                    break;
            }
        }

        #endregion
    }
}
