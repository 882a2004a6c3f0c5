/*
 * Draws three parts of the workshop item editor: the effect settings of a ranged item, a picker
 * that uses one of the game's own items as the model, and the 3D viewer block with its hold
 * overlay, grip tools and drag modes. The drawing methods take x, y and width, draw immediate-mode
 * widgets and return the height they used, so the caller can stack sections. Clicks write straight
 * into the ItemDef or RangedDef being edited. OverlayWithFit builds the fit under a FitKey and
 * checks hands and body against it. EditorViewerBlock stores that result, then routes mouse input
 * to the grip tools or to model dragging before the viewer gets to orbit. The muzzle point for a
 * test shot comes from MuzzleOf, which uses the same body forward direction as the overlay.
 */
using System;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using LorviNex.Build.Items;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>A ranged item's effects: element, colour, muzzle and impact.</summary>
        private float RangedFxSettings(float x, float y, float w, ItemDef d, RangedDef rd)
        {
            // The start is kept so the method can return y - top, the height this section took,
            // and the caller can place the next section below it.
            var top = y;
            bool spell = rd.Projectile == "spell";

            Caps(new Rect(x, y, w, 16), spell ? Loc.Tr("Welcher Zauber?", "Which spell?")
                : Loc.Tr("Element – Aura, Spur und Einschlag (optional)", "Element – aura, trail and impact (optional)"));
            y += 22f;
            var fxel = ForgeVfx.Elements.ToList();
            // Non-spell projectiles get one extra card at index 0 for "no element", which shifts
            // every element card by one. With 5 elements that gives 6 cards; a spell gets 5,
            // because plain has no spell equivalent.
            int cards = fxel.Count + (spell ? 0 : 1); // plain has no slot for a spell
            int perRow = w > 640 ? 3 : 2;
            // Card width splits the row minus its gaps. For w = 700 with 3 per row: (700 - 2·10) /
            // 3 ≈ 226.7 px. Widths of 640 or less give 2 columns.
            float cg = 10f, cw = (w - cg * (perRow - 1)) / perRow, ch = 58f;
            for (int i = 0; i < cards; i++)
            {
                // Maps the card index to an element. For a spell, index i is fxel[i]. Otherwise
                // index 0 is null (plain) and index i is fxel[i - 1].
                ForgeVfx.Element el = spell ? fxel[i] : (i == 0 ? null : fxel[i - 1]);
                var r = new Rect(x + i % perRow * (cw + cg), y + i / perRow * (ch + cg), cw, ch);
                // The plain card counts as selected when Element is the empty string, so Element
                // must never be null here. Every other card compares its id.
                bool on = el == null ? rd.Element.Length == 0 : rd.Element == el.Id;
                bool hov = Hot(r);
                Fill(r, on ? new Color(1, 1, 1, 0.09f) : hov ? new Color(1, 1, 1, 0.06f) : new Color(1, 1, 1, 0.03f), 10);
                if (on)
                {
                    Stroke(r, Ws.Accent, 2, 10);
                }

                // The element's actual projectile tones on a round badge – matte base
                // with glowing parts. Plain is blank: it's the unstyled projectile.
                var sw = new Rect(r.x + 10f, r.y + 11f, 36f, 36f);
                if (el != null)
                {
                    (Color glow, Color dark, _) = ForgeVfx.Colors(el.Id, on ? rd.Color : null);
                    Fill(new Rect(sw.x - 4, sw.y - 4, sw.width + 8, sw.height + 8),
                        new Color(glow.r, glow.g, glow.b, 0.22f), 22);
                    // Shadow gets a fixed near-black base instead of its glow colour; the dark
                    // centre and the halo still use the element's tones.
                    Fill(sw, el.Id == "shadow" ? new Color(0.06f, 0.02f, 0.10f) : glow, 18);
                    Fill(new Rect(sw.x + 10, sw.y + 10, 16, 16), dark, 8);
                }
                else
                {
                    Fill(sw, new Color(1, 1, 1, 0.06f), 18);
                    IconAt(new Rect(sw.x + 9, sw.y + 9, 18, 18), Icon.Cross, Ws.Faint);
                }

                Label(new Rect(r.x + 56f, r.y + 8f, r.width - 62f, 22f), el != null ? el.Name : Loc.Tr("Kein Element", "No element"),
                    St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft, bold: true));
                Label(new Rect(r.x + 56f, r.y + 29f, r.width - 62f, 22f),
                    el != null ? el.Desc : Loc.Tr("normales Geschoss", "plain projectile"),
                    St(F.Body, 11, Ws.Muted, TextAnchor.MiddleLeft));
                if (Click(r))
                {
                    // Plain writes "" rather than null, which keeps the Length checks in this
                    // method valid.
                    rd.Element = el?.Id ?? "";
                }
            }

            // Ceiling division for the number of rows. With 7 cards and 3 per row, (7 + 2) / 3 = 3
            // rows, so y grows by 3 · 68 + 6 = 210.
            y += (cards + perRow - 1) / perRow * (ch + cg) + 6f;

            // Colour – one family, one picker. A blank-friendly default: the element's
            // own colour. Every glow part of the projectile follows the override.
            if (rd.Element.Length > 0)
            {
                // The colour row only appears once an element is picked, because the null swatch
                // needs an element to draw its default colour.
                Caps(new Rect(x, y, w, 16), Loc.Tr("Farbe", "Colour"));
                y += 22f;
                var sx = x;
                for (int s = 0; s < FxSwatches.Length; s++)
                {
                    var sw = new Rect(sx, y, 30, 30);
                    string hex = FxSwatches[s];
                    // A null swatch entry stands for "element colour" and matches a null rd.Color.
                    // Hex entries match without regard to case, so "#FFAA00" and "#ffaa00" both
                    // select the same swatch.
                    bool on = hex == null
                        ? rd.Color == null
                        : string.Equals(rd.Color, hex, StringComparison.OrdinalIgnoreCase);
                    if (hex == null)
                    {
                        (Color glow, Color dark, _) = ForgeVfx.Colors(rd.Element, null);
                        // The null swatch previews the element's own glow and dark tones, the same
                        // way the element cards draw them.
                        Fill(sw, glow, 15);
                        Fill(new Rect(sw.x + 9, sw.y + 9, 12, 12), dark, 6);
                    }
                    else
                    {
                        // A hex that fails to parse falls back to white, so the swatch is still
                        // drawn.
                        Fill(sw, ForgeVfx.Parse(hex) ?? Color.white, 15);
                    }

                    if (on)
                    {
                        Stroke(new Rect(sw.x - 3, sw.y - 3, sw.width + 6, sw.height + 6), Ws.Accent, 2, 18);
                    }

                    if (Click(sw))
                    {
                        // Clicking the null swatch sets Color back to null, which brings back the
                        // element's own colour.
                        rd.Color = hex;
                    }

                    // Swatches are 30 px wide on a 38 px stride and wrap when the next one would
                    // overflow. For w = 200 they sit at 0, 38, 76, 114 and 152; the next would
                    // start at 190, and 190 + 30 > 200, so the row wraps.
                    sx += 38f;
                    if (sx + 30f > x + w)
                    {
                        sx = x;
                        y += 38f;
                    }
                }

                // The caption sits right after the last swatch on the current row and shows the
                // chosen hex, or the default text when Color is null.
                Label(new Rect(sx + 4f, y, x + w - sx - 4f, 30), rd.Color ?? Loc.Tr("Farbe des Elements", "Element colour"),
                    St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft));
                y += 42f;
            }

            // Muzzle — what turns up where the projectile leaves the weapon.
            Caps(new Rect(x, y, w, 16), Loc.Tr("Mündungsfeuer", "Muzzle effect") +
                (rd.Muzzle == "auto"
                    ? "  ·  " + Loc.Tr("jetzt: ", "now: ") + RangedDef.MuzzleText(rd.EffectiveMuzzle)
                    : ""));
            y += 22f;
            string[] mzs = RangedDef.Muzzles;
            // ChipFlow returns the height it used and reports the clicked chip index through
            // pickedMz. Only values of 0 or more are applied below, so a frame without a click
            // leaves Muzzle unchanged.
            y += ChipFlow(new Rect(x, y, w, 80f), mzs.Select(RangedDef.MuzzleText).ToList(),
                i => rd.Muzzle == mzs[i], out int pickedMz) + 8f;
            if (pickedMz >= 0)
            {
                rd.Muzzle = mzs[pickedMz];
            }

            // Where it turns up — the point is moved with the yellow dot itself.
            string mz = rd.MuzzlePos != null
                ? Loc.Tr("von dir gesetzt", "set by you")
                : Loc.Tr("automatisch – vorderste Stelle des Modells", "automatic – front-most point of the model");
            // The width w - 330 leaves room for the two buttons on the right: 170 px starting at w
            // - 320, and 142 px starting at w - 142.
            Label(new Rect(x, y, w - 330f, 32f), Loc.Tr("Mündung: ", "Muzzle: ") + mz,
                St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft));
            // The button is enabled only when a model file is loaded, and clicking it toggles the
            // Muzzle tool. The tool itself places the point through ApplyGripTool in
            // EditorViewerBlock.
            if (Button(new Rect(x + w - 320f, y, 170f, 32f), Loc.Tr("Mündung hier", "Muzzle here"),
                    _gripTool == GripTool.Muzzle ? Btn.Primary : Btn.Secondary, Icon.Target, EditorModelFile != null, size: 12))
            {
                _gripTool = _gripTool == GripTool.Muzzle ? GripTool.None : GripTool.Muzzle;
            }

            // Enabled only while a custom point exists. Clearing it makes MuzzleOf fall back to
            // the model's front-most point.
            if (Button(new Rect(x + w - 142f, y, 142f, 32f), Loc.Tr("Automatisch", "Automatic"),
                Btn.Ghost, Icon.Home, rd.MuzzlePos != null, size: 12))
            {
                rd.MuzzlePos = null;
            }

            y += 42f;

            // Impact — the one-shot made where the shot lands.
            Caps(new Rect(x, y, w, 16), Loc.Tr("Einschlag", "Impact") +
                (rd.Impact == "auto"
                    ? "  ·  " + Loc.Tr("jetzt: ", "now: ") + RangedDef.ImpactText(rd.EffectiveImpact)
                    : ""));
            y += 22f;
            string[] ims = RangedDef.Impacts;
            // Same chip pattern as the muzzle row. When Impact is "auto", the heading also shows
            // the effective impact.
            y += ChipFlow(new Rect(x, y, w, 80f), ims.Select(RangedDef.ImpactText).ToList(),
                i => rd.Impact == ims[i], out int pickedIm) + 10f;
            if (pickedIm >= 0)
            {
                rd.Impact = ims[pickedIm];
            }

            // Test fire – shoots in the 3D preview through the exact same pose fits use.
            if (Button(new Rect(x, y, Mathf.Min(w, 320f), 40f),
                Loc.Tr("Probeschuss in der Vorschau", "Test shot in the preview"),
                Btn.Primary, Icon.Play, EditorModelFile != null, size: 14))
            {
                // Fires with the item as it is right now; PreviewShotNow reports a missing model
                // or muzzle itself.
                PreviewShotNow(d);
            }

            // The hint fills whatever width the button left, since the button is capped at 320 px.
            Label(new Rect(x + Mathf.Min(w, 320f) + 12f, y, w - Mathf.Min(w, 320f) - 12f, 40f),
                Loc.Tr("zeigt Mündung, Flug und Einschlag", "shows muzzle, flight and impact"),
                St(F.Body, 12, Ws.Faint, TextAnchor.MiddleLeft));
            y += 50f;
            return y - top;
        }

        /// <summary>The game's own items as the model source – real look, real hold.</summary>
        private float GameModelStep(float x, float y, float w)
        {
            var top = y;
            var vanilla = WorkshopItems.VanillaItems();
            // When _ieGameModel names a prefab that is not in the vanilla list, chosen stays null
            // and the picker is shown again.
            var chosen = _ieGameModel == null ? null : vanilla.FirstOrDefault(v => v.Prefab == _ieGameModel);
            if (chosen != null)
            {
                ModelRowInfo(x, y, w, chosen.Label, GameModels.Key(chosen.Prefab), chosen.Icon,
                    Loc.Tr("Aussehen aus dem Spiel – gehalten wie im Spiel", "Look from the game – held like in the game"));
                if (Button(new Rect(x + w - 170f, y + 14f, 170f, 34f), Loc.Tr("Anderes Spiel-Item", "Other game item"),
                    Btn.Secondary, Icon.Cube, size: 13))
                {
                    // The reset is handed to Later instead of being applied mid-draw, so this pass
                    // still finishes with the chosen layout.
                    Later(() => _ieGameModel = null);
                }

                // The info row has a fixed height, so the method returns 70 here whatever y was.
                return 70f;
            }

            Label(new Rect(x, y, w, 20f), Loc.Tr("Z. B. der Stock als Zauberstab oder der Hot Dog als Wurfgeschoss:",
                    "E.g. the stick as a magic wand or the hot dog as a throwable:"),
                St(F.Hand, 16, Ws.Accent, TextAnchor.MiddleLeft));
            y += 28f;
            _ieGameFilter = Field(new Rect(x, y, w, 36f), _ieGameFilter, "ie_gamefilter",
                Loc.Tr("Spiel-Item suchen (Stock, Hot Dog, Pilz …)", "Search game items (stick, hot dog, mushroom …)"), Icon.Search);
            y += 46f;
            // A null filter is treated as empty, and an empty search shows every vanilla item that
            // has an icon.
            string search = (_ieGameFilter ?? "").Trim();
            const float tile = 84f, gap = 8f;
            // Only items with an icon are listed. The search matches the label or the prefab name
            // without regard to case, and the grid is capped at 60 tiles.
            var shown = vanilla.Where(v => v.Icon != null &&
                (search.Length == 0 || v.Label.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                 v.Prefab.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)).Take(60).ToList();
            // Columns that fit with the gaps: for w = 600, (600 + 8) / (84 + 8) ≈ 6.6, floored to
            // 6. The minimum of 1 keeps the index maths valid in very narrow panels.
            int perRow = Mathf.Max(1, Mathf.FloorToInt((w + gap) / (tile + gap)));
            for (int i = 0; i < shown.Count; i++)
            {
                var v = shown[i];
                // Each tile is 22 px taller than wide to leave room for its label under the icon.
                var r = new Rect(x + i % perRow * (tile + gap), y + i / perRow * (tile + 22 + gap), tile, tile + 22);
                bool hov = Hot(r);
                Fill(r, hov ? new Color(1, 1, 1, 0.08f) : new Color(1, 1, 1, 0.03f), 10);
                Image(new Rect(r.x + 10f, r.y + 6f, tile - 20f, tile - 20f), v.Icon, 6);
                Label(new Rect(r.x + 4f, r.y + tile - 12f, tile - 8f, 30f), TerminalText.Esc(v.Label),
                    St(F.Body, 10, hov ? Ws.Text : Ws.Muted, TextAnchor.UpperCenter, wrap: true));
                if (Click(r))
                {
                    // Picking a game item sets the model and fills the title only if it is blank.
                    // It also marks the origin as the game, starts a fresh look without
                    // auto-centring and zeroes the first three entries of _ieTurn.
                    var pick = v;
                    Later(() =>
                    {
                        _ieGameModel = pick.Prefab;
                        if (string.IsNullOrWhiteSpace(_ie.Title))
                        {
                            _ie.Title = pick.Label;
                        }
                        _ie.Origin = AssetOrigin.ForGame();
                        _ie.Look = new ItemLook { AutoCenter = false };
                        Array.Clear(_ieTurn, 0, 3);
                    });
                }
            }

            // Ceiling division for the grid rows; zero tiles add no height, and the "nothing
            // found" line takes their place.
            y += (shown.Count + perRow - 1) / perRow * (tile + 22 + gap);
            if (shown.Count == 0)
            {
                Label(new Rect(x, y, w, 24f), Loc.Tr("Nichts gefunden.", "Nothing found."),
                    St(F.Body, 13, Ws.Muted, TextAnchor.MiddleLeft));
                y += 28f;
            }

            return y - top + 6f;
        }

        /// <summary>The point a shot leaves from – the designer's, else the model's front-most point.</summary>
        private Vector3? MuzzleOf(ItemDef d)
        {
            // Non-ranged items have no muzzle, and PreviewShotNow treats that null as "no model".
            var rd = d.RangedCfg;
            if (rd == null)
            {
                return null;
            }

            // The stored point is a three-number array. Without it, the point comes from the
            // editor fit's front-most point along the body's forward axis, which can itself be
            // null.
            return rd.MuzzlePos != null
                ? new Vector3(rd.MuzzlePos[0], rd.MuzzlePos[1], rd.MuzzlePos[2])
                : _editFit.Front(ItemHold.BodyInItem(d).Forward);
        }

        /// <summary>Test fire on the spot – flies in the preview through the same
        /// pose/aim maths a held shot uses, so it proves where the real shot lands.</summary>
        private void PreviewShotNow(ItemDef d)
        {
            var rd = d.RangedCfg;
            var muzzle = MuzzleOf(d);
            // Both a missing ranged config and a missing muzzle get the same prompt to pick a
            // model first.
            if (rd == null || !muzzle.HasValue)
            {
                Say(Loc.Tr("Erst ein Modell wählen.", "Pick a model first."));
                return;
            }

            // First-person and top views are swapped for the side view; the free and side views
            // are left as they are.
            if (Viewer.View == AssetViewer.ViewKind.FirstPerson || Viewer.View == AssetViewer.ViewKind.Top)
            {
                Viewer.SetView(AssetViewer.ViewKind.Side); // a shot is only worth seeing from the outside
            }

            // When the page has scrolled past the preview (with a 40 px margin), the user is told
            // to scroll back up.
            if (_scroll.y > _ieViewBottom - 40f)
            {
                Say(Loc.Tr("Probeschuss läuft in der 3D-Vorschau oben links – hochscrollen zum Ansehen.",
                        "Test shot plays in the 3D preview top left – scroll up to watch."));
            }

            // A projectile template is only looked up for an existing entry; a new item fires
            // without one.
            var tpl = _ieEntry != null ? CustomItems.Find(_ieEntry.Id)?.ProjectileTemplate : null;
            // Uses the same muzzle and body forward direction as the overlay's orange marker, so
            // the test shot starts at the marked point.
            ItemPreviewShot.Fire(Viewer.Stage, rd.Clone(), muzzle.Value, ItemHold.BodyInItem(d).Forward, tpl);

            // The shot cue as it will be, so the editor also shows whether the pitch works.
            if (d.Sounds == null || !d.Sounds.TryGetValue("shoot", out string snd))
            {
                // An explicit "shoot" entry in Sounds wins; without one, SoundFor supplies the
                // sound.
                snd = d.SoundFor("shoot");
            }
            if (!string.IsNullOrEmpty(snd))
            {
                // The preview plays at 60% of the item's volume; the entry's folder is passed when
                // there is an entry.
                ItemSounds.Preview(snd, _ieEntry?.Dir, d.SoundVolume * 0.6f);
            }
        }

        /// <summary>Everything the pose is computed from, so a changed item rebuilds it.</summary>
        private static string FitKey(string file, ItemDef d)
        {
            // Joins every input the pose depends on. Changing the file, hold, use kind, consume
            // animation or any part of the look (serialised as JSON) gives a new key for
            // fit.Build. A null ConsumeCfg adds an empty segment.
            return file + "|" + d.Hold + "|" + d.UseKind + "|" + d.ConsumeCfg?.Anim + "|" +
                   JsonConvert.SerializeObject(d.Look);
        }

        /// <summary>The model in the item's real hold; the fit result for the stats panel.</summary>
        private AssetViewer.ItemOverlay OverlayWithFit(ItemDef d, AssetViewer.Model model, ItemFit fit, string file,
            bool markers, out ItemFit.Result result)
        {
            // The pose depends on the model's bounds, so the same item on a different model gets a
            // different pose.
            var pose = PoseFor(d, model.Bounds);
            var body = ItemHold.BodyInItem(d);
            var handR = ItemHold.HandR(d);
            var handL = ItemHold.HandL(d);
            // The fit has to be built before Analyze checks both hands and the body against it.
            fit.Build(model, pose, FitKey(file, d));
            result = fit.Analyze(handR, handL, body);
            // The arrow always starts at the right hand and points along the body's forward axis;
            // it is only drawn when markers is on.
            var ov = new AssetViewer.ItemOverlay { Pose = pose, Arrow = markers, ArrowFrom = handR, ArrowDir = body.Forward };
            if (markers)
            {
                ov.Hands = ItemHold.Hands(d);
                var template = ItemHold.Template(d);
                // Items 2 and 4 of the hold template are the right and left hand rotations, in the
                // order used by Hands.
                ov.HandRots = new[] { template.Item2, template.Item4 };
                ov.Body = body;
                ov.BodyHit = result.Valid && !result.BodyOk;
                // The array has one entry per hand, two only when there is a left hand. It is null
                // when the fit is invalid, as is BodyHit's false.
                ov.HandOk = result.Valid
                    ? (handL.HasValue ? new[] { result.RightOk, result.LeftOk } : new[] { result.RightOk })
                    : null;
                // The point a ranged shot leaves from.
                if (d.UseKind == "ranged" && d.RangedCfg != null)
                {
                    // Same rule as MuzzleOf, except it uses the fit passed in rather than
                    // _editFit. The orange marker shows where a shot would leave.
                    Vector3? mz = d.RangedCfg.MuzzlePos != null
                        ? new Vector3(d.RangedCfg.MuzzlePos[0], d.RangedCfg.MuzzlePos[1], d.RangedCfg.MuzzlePos[2])
                        : fit.Front(body.Forward);
                    if (mz.HasValue)
                    {
                        ov.Marks.Add((mz.Value, new Color(1f, 0.55f, 0.1f)));
                    }
                }

                // After re-aiming the model: the fresh blade tip, while you work on it.
                if (ReferenceEquals(fit, _editFit) && Time.realtimeSinceStartup < _gripTipFlashUntil)
                {
                    // The cyan tip marker is shown only on the editor's own fit, and only until
                    // _gripTipFlashUntil.
                    Vector3? tip = fit.Front(body.Forward);
                    if (tip.HasValue)
                    {
                        ov.Marks.Add((tip.Value, new Color(0.2f, 0.85f, 1f)));
                    }
                }
            }

            return ov;
        }

        /// <summary>The viewer block on the Assets tab – what you're designing, and either
        /// how it's held or where it points.</summary>
        private void EditorViewerBlock(Rect view, ItemDef d)
        {
            Shadow(view, 14f, 1.4f, 5f);
            Fill(view, Ws.Studio, 14);
            var file = EditorModelFile;
            // Without a model file only a placeholder is drawn, and no fit result is stored.
            if (string.IsNullOrEmpty(file))
            {
                IconAt(new Rect(view.center.x - 32f, view.center.y - 48f, 64f, 64f), Icon.Cube,
                    new Color(1f, 1f, 1f, 0.2f));
                Label(new Rect(view.x, view.center.y + 24f, view.width, 24f), Loc.Tr("Rechts ein Modell wählen", "Pick a model on the right"),
                    St(F.Body, 14, Ws.Muted, TextAnchor.MiddleCenter));
                return;
            }

            var model = Viewer.Show(file, null, 0, null, animated: false);
            // A null model or a load error shows the message; "?" stands in when there is no error
            // text.
            if (model == null || model.Error != null)
            {
                Label(new Rect(view.x + 40f, view.center.y - 10f, view.width - 80f, 60f),
                    Loc.Tr("Modell ließ sich nicht laden: ", "Couldn’t load the model: ") + TerminalText.Esc(model?.Error ?? "?"),
                    St(F.Body, 14, Ws.Muted, TextAnchor.UpperCenter, wrap: true));
                return;
            }

            var overlay = OverlayWithFit(d, model, _editFit, file, markers: true, out var fitResult);
            // The fit result is kept for the stats panel, which reads _editFitResult.
            _editFitResult = fitResult;
            Viewer.SetOverlay(overlay);
            Viewer.Draw(view, _scale, 14f);
            if (_gripTool != GripTool.Tip)
            {
                // Follow-up mode is cleared whenever the tool is not Tip, so the step-2 text and
                // the Skip button only show during the tip step.
                _gripTipFollows = false;
            }

            // What you can do right now.
            string grip = _gripTool switch
            {
                GripTool.Tip => _gripTipFollows
                    ? Loc.Tr("Schritt 2 von 2: Klicke auf die Spitze (Klinge, Lauf, Kopf) – sie zeigt dann nach vorn.",
                        "Step 2 of 2: click the tip (blade, barrel, head) – it then points forward.")
                    : Loc.Tr("Klicke auf die Spitze – Klinge, Lauf oder Kopf zeigt dann nach vorn.",
                        "Click the tip – blade, barrel or head then points forward."),
                GripTool.Grip => Loc.Tr("Klicke auf die Stelle, an der die rechte Hand greifen soll.",
                    "Click where the right hand should grip."),
                GripTool.LeftHand => Loc.Tr("Klicke, wo die linke Hand greifen soll.", "Click where the left hand should grip."),
                GripTool.Muzzle => Loc.Tr("Klicke auf die Mündung – Laufende, Stabspitze: dort kommt das Geschoss heraus.",
                    "Click the muzzle – barrel end, staff tip: the projectile comes out there."),
                _ => _gripDrag == GripDrag.Move
                    ? Loc.Tr("Ziehen verschiebt das Modell · rechts ziehen dreht die Ansicht", "Drag moves the model · right-drag orbits")
                    : _gripDrag == GripDrag.Rotate
                        ? Loc.Tr("Ziehen dreht das Modell um den Griff · rechts ziehen dreht die Ansicht", "Drag turns the model around the grip · right-drag orbits")
                        : Loc.Tr("Ziehen dreht die Ansicht · Rad zoomt", "Drag orbits · wheel zooms"),
            };
            var gs = St(F.Body, 12, _gripTool != GripTool.None ? Ws.Ink : Color.white, TextAnchor.MiddleLeft,
                bold: _gripTool != GripTool.None);
            // The hint pill is sized to its text plus 24 px of padding, capped at the view width
            // minus its margins.
            var gp = new Rect(view.x + 14f, view.y + 56f, Mathf.Min(view.width - 28f, Measure(gs, grip) + 24f), 28);
            Fill(gp, _gripTool != GripTool.None ? Ws.Accent : new Color(0, 0, 0, 0.45f), 14);
            Label(new Rect(gp.x + 12f, gp.y, gp.width - 16f, gp.height), grip, gs);
            // Skip only appears in the tip follow-up step. It leaves the orientation as it is and
            // clears both the tool and follow-up mode.
            if (_gripTipFollows && Button(new Rect(gp.x, gp.yMax + 6f, 150f, 28f), Loc.Tr("Überspringen", "Skip"),
                    Btn.Secondary, Icon.Cross, size: 12))
            {
                _gripTool = GripTool.None;
                _gripTipFollows = false;
                Say(Loc.Tr("Spitze übersprungen – die Ausrichtung bleibt, wie sie ist.",
                        "Tip skipped – the orientation stays as it is."));
            }

            // How it's held.
            var tabs = new[]
            {
                (AssetViewer.ViewKind.Free, Loc.Tr("Frei", "Free")),
                (AssetViewer.ViewKind.FirstPerson, Loc.Tr("Ich-Sicht", "First person")),
                (AssetViewer.ViewKind.Side, Loc.Tr("Seite", "Side")),
                (AssetViewer.ViewKind.Top, Loc.Tr("Oben", "Top")),
            };
            // The view tabs are 82 px wide on an 86 px stride; the verdict position check below
            // uses the same numbers.
            float tx = view.x + Gap;
            Fill(new Rect(tx - 4f, view.y + 10f, tabs.Length * 86f + 4f, 36), new Color(0, 0, 0, 0.42f), Gap);
            foreach (var (kind, label) in tabs)
            {
                var selected = Viewer.View == kind;
                if (Button(new Rect(tx, view.y + 14f, 82f, 28f), label,
                    selected ? Btn.Primary : Btn.Ghost, size: 12))
                {
                    var kindCopy = kind;
                    Viewer.SetView(kindCopy);
                }

                tx += 86f;
            }

            // What dragging does, bottom left.
            var gripTools = new[]
            {
                (GripDrag.Look, Icon.Eye, Loc.Tr("Ansehen", "Look")),
                (GripDrag.Move, Icon.Grid, Loc.Tr("Verschieben", "Move")),
                (GripDrag.Rotate, Icon.Rotate, Loc.Tr("Drehen", "Turn")),
            };
            float gx = view.x + 14f, gy = view.yMax - 50f;
            Fill(new Rect(gx - 4f, gy - 4f, gripTools.Length * 124f + 4f, 40), new Color(0, 0, 0, 0.45f), 20);
            foreach (var (drag, icon, label) in gripTools)
            {
                // A drag mode is only highlighted while no grip tool is active. Choosing a drag
                // mode also cancels any active grip tool.
                bool sel = _gripDrag == drag && _gripTool == GripTool.None;
                if (Button(new Rect(gx, gy, 120f, 32f), label, sel ? Btn.Primary : Btn.Ghost, icon, size: 12))
                {
                    var dragCopy = drag;
                    _gripDrag = dragCopy;
                    _gripTool = GripTool.None;
                }

                gx += 124f;
            }

            if (fitResult.Valid)
            {
                // The verdict is ranked: everything OK, then a body clash, then a hand that grips
                // nothing.
                bool ok = fitResult.RightOk && fitResult.LeftOk && fitResult.BodyOk;
                string verdict = ok ? Loc.Tr("✓ passt", "✓ fits")
                    : !fitResult.BodyOk ? Loc.Tr("✗ steckt im Körper", "✗ inside the body")
                    : Loc.Tr("✗ Hand greift ins Leere", "✗ hand grips nothing");
                var vs = St(F.Body, 13, Color.white, TextAnchor.MiddleCenter, bold: true);
                float vw = Measure(vs, verdict) + 28f;
                var vr = new Rect(view.xMax - 14f - vw, view.y + 13f, vw, 30);
                // Near the bottom when the view switch row is in the way.
                if (vr.x < view.x + Gap + tabs.Length * 86f + 8f)
                {
                    // When the verdict would overlap the view tabs, it moves to 92 px above the
                    // bottom. It then ends at yMax - 62, just above the drag bar that starts at
                    // yMax - 54.
                    vr.y = view.yMax - 92f;
                }

                Fill(vr, ok ? new Color(0.25f, 0.6f, 0.25f, 0.85f) : new Color(0.75f, 0.22f, 0.18f, 0.9f), 15);
                Label(vr, verdict, vs);
            }

            // Input is handled after drawing, so the clicks of the buttons above have already been
            // processed this frame.
            var e = Event.current;
            bool over = Hot(view);
            if ((_gripTool != GripTool.None) && over && e.type == EventType.MouseDown && e.button == 0)
            {
                // A grip tool casts a ray from the viewer into the editor fit. The click is
                // consumed even on a miss, so it never also orbits the view.
                if (Viewer.ScreenRay(view, e.mousePosition, out var ray) && _editFit.Raycast(ray, out var hitPoint))
                {
                    ApplyGripTool(d, hitPoint);
                }
                else
                {
                    Say(Loc.Tr("Kein Treffer – genau auf das Modell klicken.", "Missed – click right on the model."));
                }

                e.Use();
            }
            else if (_gripTool == GripTool.None && _gripDrag != GripDrag.Look)
            {
                // A drag starts only over the view, but keeps going outside it. It ends on rawType
                // MouseUp, which still reports the release after another control has used the
                // event.
                if (over && e.type == EventType.MouseDown && e.button == 0)
                {
                    _gripDragging = true;
                    e.Use();
                }
                else if (_gripDragging && e.type == EventType.MouseDrag)
                {
                    DragModel(d, view, e.delta);
                    e.Use();
                }

                if (_gripDragging && e.rawType == EventType.MouseUp)
                {
                    _gripDragging = false;
                }
            }

            // Orbit/zoom; the left button orbits too while the Look tool is on.
            Viewer.HandleInput(view, over, _gripDrag == GripDrag.Look && _gripTool == GripTool.None);
        }
    }
}
