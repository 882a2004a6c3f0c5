/*
 * Draws the last three steps of an item editor (general settings, details and origin, save or
 * publish) with Unity's immediate-mode GUI, and saves the result. Each step's layout lambda edits
 * the ItemDef `d` in place as it draws, stacks rows downward by adding to `by`, and returns the
 * height it used (`by - start`) to Step. The publish step works out whether the item is ready and
 * passes SaveItemEditor to Later. SaveItemEditor either creates a new workshop entry or overwrites
 * `_ieEntry`, renders images, clears the editor fields and opens the item's detail page. Slider,
 * SliderRow and CheckRow are shared row widgets that return a fixed row height for callers to add
 * to `by`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>
        /// Step receives the total height of the lambda's rows, counted from `start`.
        /// </summary>
        private float EditorStepGeneral(float x, float y, float w, LorviNex.Build.Items.ItemDef d)
        {
            return Step("ie4", x, y, w, 6, Loc.Tr("Allgemein", "General"), (bx, by, bw) =>
            {
                float start = by;

                // Wear and pack controls are skipped for items whose UseKind is "consume" and for
                // cannon placement.
                if (d.UseKind != "consume" && !d.PlaceCannon)
                {
                    Caps(new Rect(bx, by, bw, 16), Loc.Tr("Wo trägt man es?", "Where is it worn?")); by += 22f;
                    string[] wears = LorviNex.Build.Items.ItemDef.Wears;
                    // The five labels are matched to the Wears array by position; if `d.Wear` is
                    // not in Wears, Array.IndexOf passes -1.
                    int wv = Segmented(new Rect(bx, by, Mathf.Min(bw, 860f), 34),
                        new[] { Loc.Tr("Hand / Tasche", "Hand / pocket"), Loc.Tr("Rucksack", "Backpack"), Loc.Tr("Bauchtasche", "Fanny pack"), Loc.Tr("Jetpack", "Jetpack"), Loc.Tr("Rakete", "Rocket") },
                        Array.IndexOf(wears, d.Wear), null);
                    // The pack is only touched when the selection actually changes, so redrawing
                    // each frame does not reset it.
                    if (wv >= 0 && wears[wv] != d.Wear)
                    {
                        d.Wear = wears[wv];
                        // A new wear choice rebuilds Pack from defaults (2 slots for "fannypack",
                        // otherwise 4), dropping earlier slot, carry and show settings; HasPockets
                        // is read after Wear is assigned.
                        d.Pack = d.HasPockets
                            ? new LorviNex.Build.Items.PackDef { Slots = d.Wear == "fannypack" ? 2 : 4 }
                            : null;
                    }
                    by += 40f;

                    // Any wear value other than the three named ones, except "none", gets the
                    // backpack text.
                    if (d.Wear != "none")
                    {
                        string wearText = d.Wear == "rocketpack"
                            ? Loc.Tr("Kommt in den Rucksack-Platz wie der Raketenrucksack. Mitspieler zünden die Lunte am Rücken (E halten), selbst zündet man mit G ([Items] IgniteKey). Dann hebt man ab, lenkt mit WASD, und der Rucksack ist verbraucht – Werte unter Fähigkeiten › Raketenflug.",
                                     "Goes into the backpack slot like the rocket pack. Teammates light the fuse on your back (hold E), you light it yourself with G ([Items] IgniteKey). Then you lift off, steer with WASD, and the pack is used up – values under abilities › rocket flight.")
                            : d.Wear == "jetpack"
                            ? Loc.Tr("Kommt in den Rucksack-Platz wie das echte Jetpack (nur wenn der frei ist). Auf dem Rücken wirkt Schub mit gehaltener Sprungtaste, Schweben „immer“ und Gleiten „in der Luft“; der Treibstoff steht am Rucksack-Platz. Andere sehen dein Modell auf deinem Rücken.",
                                     "Goes into the backpack slot like the real jetpack (only if it's free). On the back, thrust works by holding jump, float “always” and glide “in the air”; fuel shows on the backpack slot. Others see your model on your back.")
                            : d.Wear == "fannypack"
                            ? Loc.Tr("Kommt in den Rucksack-Platz wie die echte Bauchtasche und sitzt am Gürtel. E am Boden bzw. auf dem Rücken eines Mitspielers öffnet das Rad mit seinen Plätzen. Schweben und Gleiten wirken auch getragen.",
                                     "Goes into the backpack slot like the real fanny pack and sits on the belt. E on the ground or on a teammate's back opens the wheel with its slots. Float and glide also work while worn.")
                            : Loc.Tr("Kommt in den Rucksack-Platz wie der echte Rucksack. E am Boden bzw. auf dem Rücken eines Mitspielers öffnet das Rad mit seinen Plätzen. Schweben und Gleiten wirken auch auf dem Rücken.",
                                     "Goes into the backpack slot like the real backpack. E on the ground or on a teammate's back opens the wheel with its slots. Float and glide also work on the back.");
                        GUIStyle hs = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, wrap: true);
                        // The height is measured with wrapping at width `bw`, so the label rect
                        // and the advance of `by` match the text.
                        float hh = Height(hs, wearText, bw);
                        Label(new Rect(bx, by, bw, hh), wearText, hs);
                        by += hh + 10f;
                    }
                    if (d.HasPockets)
                    {
                        // `??=` also covers a def that has pockets but no Pack yet, giving it the
                        // same defaults as above.
                        var pk = d.Pack ??= new LorviNex.Build.Items.PackDef
                            { Slots = d.Wear == "fannypack" ? 2 : 4 };
                        // The slider edits a float copy, which is rounded back, so dragging to 2.6
                        // stores 3 slots within the range 1 to 4.
                        float slots = pk.Slots;
                        by += SliderRow(bx, by, bw, Loc.Tr("Plätze", "Slots"), ref slots, 1f, 4f, "ie_pslots",
                            v => string.Format("{0}", Mathf.RoundToInt(v)));
                        pk.Slots = Mathf.RoundToInt(slots);
                        // Placed 6 px above the current `by`, under the slider's value column of
                        // the row just drawn.
                        Label(new Rect(bx + bw * 0.36f, by - 6f, bw * 0.64f, Gap),
                            Loc.Tr("Spiel: Rucksack 4, Bauchtasche 2 – mehr als 4 kennt das Spiel nicht",
                                   "Game: backpack 4, fanny pack 2 – the game knows no more than 4"),
                            St(F.Body, 11, Ws.Muted, TextAnchor.MiddleLeft));
                        by += 14f;
                        by += SliderRow(bx, by, bw, Loc.Tr("Inhalt wiegt", "Contents weigh"), ref pk.Carry, 0f, 1f, "ie_pcarry",
                            v => v > 0.995f ? Loc.Tr("voll (wie im Spiel)", "fully (like the game)") : v < 0.005f ? Loc.Tr("nichts", "nothing") : LorviNex.Build.Items.ItemDef.Pct(v));
                        by += CheckRow(bx, by, bw, Loc.Tr("Eingepackte Sachen hängen sichtbar am Rucksack (wie im Spiel)", "Packed items hang visibly on the pack (like the game)"), ref pk.Show);
                        by += 6f;
                    }
                }

                Caps(new Rect(bx, by, bw, 16), Loc.Tr("Gewicht im Rucksack (Ausdauer-Balken)", "Weight in the pack (stamina bar)")); by += 22f;
                // The weight is an index from 0 to 4 that selects one of the five WeightText
                // labels.
                int wgt = Segmented(new Rect(bx, by, Mathf.Min(bw, 520f), 34),
                    new[] { WeightText(0), WeightText(1), WeightText(2), WeightText(3), WeightText(4) }, d.Weight);
                if (wgt >= 0) d.Weight = wgt;
                by += 48f;

                // The checkbox state is just whether Loot exists. Comparing against `was` makes
                // sure Loot is only replaced on a click: turning it on starts with the beach and
                // jungle pools, and turning it off discards rarity and pools.
                bool loot = d.Loot != null;
                bool was = loot;
                by += CheckRow(bx, by, bw, Loc.Tr("Taucht auch zufällig in Koffern auf", "Also appears randomly in luggage"), ref loot);
                if (loot != was)
                    d.Loot = loot ? new LorviNex.Build.Items.LootDef
                    {
                        Pools = new List<string> { "LuggageBeach", "LuggageJungle" },
                    } : null;

                if (d.Loot != null)
                {
                    Caps(new Rect(bx, by, bw, 16), Loc.Tr("Seltenheit", "Rarity")); by += 22f;
                    string[] rar = LorviNex.Build.Items.LootDef.Rarities;
                    by += ChipFlow(new Rect(bx, by, bw, 60), rar.Select(LorviNex.Build.Items.LootDef.RarityText).ToList(),
                        i => d.Loot.Rarity == rar[i], out int ri, 26f) + 10f;
                    if (ri >= 0) d.Loot.Rarity = rar[ri];

                    Caps(new Rect(bx, by, bw, 16), Loc.Tr("In welchen Koffern", "In which luggage")); by += 22f;
                    string[] pools = LorviNex.Build.Items.LootDef.LuggagePools;
                    int q;
                    by += ChipFlow(new Rect(bx, by, bw, 80), pools.Select(LorviNex.Build.Items.LootDef.PoolText).ToList(),
                        i => d.Loot.Pools.Contains(pools[i]), out q, 26f) + 6f;
                    if (q >= 0)
                    {
                        string p = pools[q];
                        // Clicking a pool toggles it: Remove returns false when the pool was
                        // absent, and then it is added. The list may end up empty.
                        if (!d.Loot.Pools.Remove(p)) d.Loot.Pools.Add(p);
                    }
                    Label(new Rect(bx, by, bw, 34), Loc.Tr("Gilt für alle Karten, in denen das Item geladen ist (abonniert oder im Kartenordner).",
                        "Applies to every map that has the item loaded (subscribed or in the map folder)."), St(F.Body, 11, Ws.Faint, TextAnchor.UpperLeft, wrap: true));
                    by += 34f;
                }
                return by - start;
            });
        }

        private float EditorStepMeta(float x, float y, float w, LorviNex.Build.Items.ItemDef d)
        {
            return Step("ie5", x, y, w, 7, Loc.Tr("Angaben & Herkunft", "Details & origin"), (bx, by, bw) =>
            {
                float start = by;
                Caps(new Rect(bx, by, bw, 16), Loc.Tr("Titel", "Title") + " *"); by += 22f;
                d.Title = Field(new Rect(bx, by, bw, 40), d.Title, "ie_title", Loc.Tr("z. B. „Steinaxt“", "e.g. “Stone axe”"), Icon.None, 15);
                by += 52f;

                Caps(new Rect(bx, by, bw, 16), Loc.Tr("Schlagwörter", "Tags")); by += 22f;
                string tagText = string.Join(", ", d.Tags ?? new List<string>());
                // `_ieTagsRaw` keeps the typed text while the tags field has focus, so partial
                // input survives between frames instead of being rebuilt from the parsed list; it
                // resyncs from `d.Tags` once focus leaves.
                if (LorviNex.Editor.GuiFocus.Name() != "ie_tags" || _ieTagsRaw == null) _ieTagsRaw = tagText;
                string raw = Field(new Rect(bx, by, bw, 36), _ieTagsRaw, "ie_tags",
                    Loc.Tr("mit Komma getrennt, z. B. Waffe, Holz, PvP", "comma-separated, e.g. weapon, wood, PvP"), Icon.Tag, 14);
                if (raw != _ieTagsRaw)
                {
                    _ieTagsRaw = raw;
                    // Tags are parsed only when the text changed, not on every frame.
                    d.Tags = ParseTags(raw);
                }
                by += 46f;

                Caps(new Rect(bx, by, bw, 16), Loc.Tr("Beschreibung", "Description")); by += 22f;
                // The area grows with the description text but is never shorter than 90 px.
                float dh = AreaHeight(d.Description, bw, min: 90f);
                d.Description = TextArea(new Rect(bx, by, bw, dh), d.Description, "ie_desc",
                    Loc.Tr("Was ist es, wie benutzt man es, was macht es besonders?",
                           "What is it, how is it used, what makes it special?"));
                by += dh + Gap;

                Fill(new Rect(bx, by, bw, 1), Ws.LineSoft);
                by += Gap;

                // With a game model, the origin is set to the game origin on every draw and the
                // step returns early, so no origin form is shown.
                if (LorviNex.Build.Items.GameModels.Is(EditorModelFile))
                {
                    d.Origin = AssetOrigin.ForGame();
                    Caps(new Rect(bx, by, bw, 16), Loc.Tr("Herkunft", "Origin")); by += 22f;
                    Label(new Rect(bx, by, bw, 40), Loc.Tr(
                        "Aussehen aus PEAK (Aggro Crab & Landfall) – das Modell stammt aus dem Spiel und wird nicht mitkopiert. Funktioniert nur in PEAK, die Credits nennen es automatisch.",
                        "Look from PEAK (Aggro Crab & Landfall) – the model comes from the game and isn’t copied. Works in PEAK only; credits name it automatically."),
                        St(F.Body, 13, Ws.Muted, TextAnchor.UpperLeft, wrap: true));
                    by += 46f;
                    return by - start;
                }
                // A missing origin, or one left over from a game model, is replaced by a blank
                // one, so an own model file has to have its origin filled in.
                if (d.Origin == null || d.Origin.Kind == "game") d.Origin = new AssetOrigin();
                by += OriginForm(bx, by, bw, d.Origin, "ieorig", _ieOriginFrom, d.Title, out bool changedFrom);
                if (changedFrom) _ieOriginFrom = null;
                return by - start;
            });
        }

        private float EditorStepPublish(float x, float y, float w, LorviNex.Build.Items.ItemDef d)
        {
            // The step is titled Save when an existing entry is being edited and Publish
            // otherwise.
            return Step("ie6", x, y, w, 8, _ieEntry != null ? Loc.Tr("Speichern", "Save") : Loc.Tr("Veröffentlichen", "Publish"), (bx, by, bw) =>
            {
                float start = by;
                bool hasModel = EditorModelFile != null;
                bool titled = !string.IsNullOrWhiteSpace(d.Title);
                bool originOk = d.Origin != null && d.Origin.Complete;
                // Only ranged items whose projectile is "model" need a newly picked
                // `_ieProjectile` or a stored ProjectileModel. When RangedCfg is null, `?.` yields
                // null, which makes the check true before `d.RangedCfg.ProjectileModel` is ever
                // reached.
                bool projOk = d.UseKind != "ranged" || d.RangedCfg?.Projectile != "model"
                              || _ieProjectile != null || !string.IsNullOrEmpty(d.RangedCfg.ProjectileModel);
                bool ready = hasModel && titled && originOk && projOk;

                string cta = _ieEntry != null ? Loc.Tr("SPEICHERN", "SAVE") : Loc.Tr("IM WORKSHOP VERÖFFENTLICHEN", "PUBLISH TO THE WORKSHOP");
                // The save goes to Later instead of running inside this draw callback, whose later
                // rows still read `d` and `_ieEntry`; SaveItemEditor clears these.
                if (Button(new Rect(bx, by, bw, 54), cta, Btn.Primary,
                    _ieEntry != null ? Icon.Pencil : Icon.Important, enabled: ready, size: 18))
                    Later(() => SaveItemEditor(false));
                by += 52f + 10f;

                if (_ieEntry == null)
                {
                    Label(new Rect(bx, by, bw, 34), LocalPublishHint(), St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, wrap: true));
                    by += 24f + 14f;
                }

                // The give shortcut is offered only when giving is possible and the item is ready.
                if (CanGive && ready)
                {
                    if (Button(new Rect(bx, by, bw, 40), Loc.Tr("Speichern & in die Hand nehmen", "Save & take in hand"), Btn.Secondary,
                        Icon.Person, size: 14))
                        Later(() => SaveItemEditor(true));
                    by += 48f;
                }

                if (!ready)
                {
                    // Only the first missing requirement is shown, checked in the order model,
                    // title, projectile, origin; the origin case lists the entries from Missing().
                    string why = !hasModel ? Loc.Tr("Erst ein Modell wählen.", "Pick a model first.")
                        : !titled ? Loc.Tr("Ein Titel fehlt noch.", "Still missing a title.")
                        : !projOk ? Loc.Tr("Geschoss-Modell wählen (oder ein eingebautes Geschoss).", "Pick a projectile model (or a built-in projectile).")
                        : Loc.Tr("Herkunft fehlt noch: ", "Origin still missing: ") + string.Join(", ", d.Origin?.Missing() ?? new List<string>());
                    Label(new Rect(bx, by, bw, 22), why, St(F.Hand, 16, Ws.Muted, TextAnchor.MiddleLeft));
                    by += 28f;
                }

                Label(new Rect(bx, by, bw, 36),
                    Loc.Tr("Danach: im Editor unter Bausteine › Gegenstände hinlegen oder im Koffer-Inspektor „Feste Gegenstände“ wählen.",
                           "Then: place it in the editor under Blocks › Items or pick “Fixed items” in the luggage inspector."),
                    St(F.Body, 12, Ws.Faint, TextAnchor.UpperLeft, wrap: true));
                by += 38f;
                return by - start;
            });
        }

        /// <summary>
        /// `give` additionally hands the saved item over through GiveItem, after the editor state
        /// has been reset.
        /// </summary>
        private void SaveItemEditor(bool give)
        {
            var def = _ie.Normalize();
            WorkshopItems.Entry e;
            if (_ieEntry == null)
            {
                // link a game model instead of copying a model file
                if (_ieModelSource == 1 && _ieGameModel != null)
                {
                    // With model source 1 and a chosen game model, the def stores the model's key
                    // and the game origin, and Create receives no model file.
                    def.Model = LorviNex.Build.Items.GameModels.Key(_ieGameModel);
                    def.Origin = AssetOrigin.ForGame();
                }
                e = WorkshopItems.Create(def, _ieModelSource == 1 ? null : _ieModel, _ieProjectile, out string err);
                // If creation fails, the error is shown and the editor stays open with its state
                // unchanged.
                if (e == null) { Say(Loc.Tr("Anlegen fehlgeschlagen: ", "Creating failed: ") + err, error: true); return; }
                // A newly created entry is subscribed straight away.
                WorkshopItems.SetSubscribed(e, true);
                Say(Loc.Tr($"„{e.Title}“ ist im Workshop und abonniert – Bild und Symbol entstehen gerade.", $"“{e.Title}” is in the workshop and subscribed – image and icon are being rendered."));
            }
            else
            {
                e = _ieEntry;
                var d = e.Def;
                // When editing, the id, model, source asset, author data, creation, revision and
                // format are taken from the stored def, so the editor cannot change them.
                def.Id = d.Id; def.Model = d.Model; def.SourceAsset = d.SourceAsset;
                def.Author = d.Author; def.AuthorId = d.AuthorId; def.Created = d.Created; def.Revision = d.Revision;
                def.Format = d.Format;
                // For a ranged item with no newly picked projectile, the stored ProjectileModel is
                // kept; if that is null, the edited value stays.
                if (def.UseKind == "ranged" && def.RangedCfg != null && _ieProjectile == null)
                    def.RangedCfg.ProjectileModel = d.RangedCfg?.ProjectileModel ?? def.RangedCfg.ProjectileModel;
                // The entry gets the result of Clone() rather than `def` itself.
                e.Def = def.Clone();
                WorkshopItems.Save(e, _ieProjectile);
                Say(Loc.Tr($"„{e.Title}“ gespeichert.", $"“{e.Title}” saved."));
            }

            // Images are rendered for both new and edited entries.
            RenderItemImages(e, say: false);

            // The top history entry is dropped before switching to the item's detail page and
            // clearing the editor fields.
            if (_history.Count > 0) _history.Pop();
            _section = Section.Items;
            _page = Page.Detail;
            _item = e;
            _ie = null;
            _ieEntry = null;
            _scroll = Vector2.zero;
            if (give) GiveItem(e);
        }

        /// <summary>
        /// `_sliderId` holds the id of the slider being dragged and is shared by every slider, so
        /// only one drags at a time.
        /// </summary>
        private float Slider(Rect r, float value, float min, float max, string id, bool centered = false)
        {
            Rect track = new Rect(r.x, r.center.y - 3f, r.width, 6f);
            Fill(track, Ws.Inset, 3f);
            // `t` is the value's position on the track; for min 0, max 4 and value 1 it is 0.25.
            float t = Mathf.InverseLerp(min, max, value);
            if (centered)
            {
                // A centered slider fills from the zero point to the value. For min -1, max 1 and
                // value -0.5: zero is 0.5 and t is 0.25, so the fill covers 0.25 to 0.5 of the
                // track and is green because the value is negative.
                float zero = Mathf.InverseLerp(min, max, 0f);
                Fill(new Rect(track.x + track.width * Mathf.Min(zero, t), track.y,
                    track.width * Mathf.Abs(t - zero), track.height),
                    value < 0f ? Ws.Green : Ws.Accent, 3f);
                // A 2 px tick marks where zero lies on the track.
                Fill(new Rect(track.x + track.width * zero - 1f, track.y - 4f, 2, track.height + 8), Ws.Line);
            }
            else Fill(new Rect(track.x, track.y, track.width * t, track.height), Ws.Accent, 3f);
            bool active = _sliderId == id;
            Fill(new Rect(track.x + track.width * t - 8f, r.center.y - 8f, 16f, 16f), active || Hot(r) ? Ws.Text : new Color(0.86f, 0.82f, 0.76f), 8f);

            Event ev = Event.current;
            // While input is locked, the slider is still drawn but returns its value unchanged.
            if (_lockInput) return value;
            // The press area extends 8 px past each end and 4 px above and below, so the knob's
            // overhang can still be grabbed.
            if (ev.type == EventType.MouseDown && ev.button == 0 && Hot(new Rect(r.x - 8, r.y - 4, r.width + 16, r.height + 8)))
            { _sliderId = id; active = true; }
            if (active && (ev.type == EventType.MouseDown || ev.type == EventType.MouseDrag))
            {
                // The mouse x is mapped onto the track and clamped, so dragging past either end
                // gives min or max. Clearing keyboardControl takes focus away from text fields,
                // and the event is marked used.
                value = Mathf.Lerp(min, max, Mathf.Clamp01((ev.mousePosition.x - track.x) / track.width));
                GUIUtility.keyboardControl = 0;
                ev.Use();
            }
            // `rawType` still reports the mouse-up after the event has been used or ignored, so
            // the drag ends even when the button is released off the slider.
            if (active && ev.rawType == EventType.MouseUp) _sliderId = null;
            return value;
        }

        private float SliderRow(float x, float y, float w, string label, ref float value,
                                float min, float max, string id, Func<float, string> fmt, bool centered = false)
        {
            // The row is split into a 34% label, a 44% slider starting at 36%, and an 18% value
            // readout starting at 82%; each row takes 32 px.
            Label(new Rect(x, y, w * 0.34f, 28), label, St(F.Body, 13, Ws.Text));
            value = Slider(new Rect(x + w * 0.36f, y + 4f, w * 0.44f, 20), value, min, max, id, centered);
            Label(new Rect(x + w * 0.82f, y, w * 0.18f, 28), fmt(value), St(F.Body, 13, Ws.Accent, TextAnchor.MiddleRight, false, true));
            return 32f;
        }

        private float NpcDamageHint(float x, float y, float w, float damage)
        {
            // Damage is a fraction; below 0.005 nothing is drawn and no height is used.
            if (damage < 0.005f) return 0f;
            int per = Mathf.RoundToInt(damage * 100f);
            // A damage of 0.3 gives 30 per hit and ceil(100/30) = 4 hits. `Mathf.Max(1, per)`
            // keeps the divisor at least 1 when rounding gives 0.
            int hits = Mathf.CeilToInt(100f / Mathf.Max(1, per));
            Label(new Rect(x + w * 0.36f, y - 6f, w * 0.64f, Gap),
                Loc.Tr($"gegen NPCs: {per} Schaden pro Treffer (NPC mit 100 LP: {hits} Treffer)",
                       $"vs NPCs: {per} damage per hit (100 HP NPC: {hits} hits)"),
                St(F.Body, 11, Ws.Muted, TextAnchor.MiddleLeft));
            // The hint is tucked 6 px into the row above it, so it only adds 14 px.
            return 14f;
        }

        private float CheckRow(float x, float y, float w, string label, ref bool on)
        {
            Rect r = new Rect(x, y, w, 28);
            Rect box = new Rect(r.x, r.y + 5, Gap, Gap);
            Fill(box, on ? Ws.Accent : Ws.Inset, 4f);
            Stroke(box, on ? Ws.Accent : Ws.Line, 1, 4f);
            if (on) IconAt(new Rect(box.x + 2, box.y + 2, 14, 14), Icon.Check, Ws.Ink);
            Label(new Rect(r.x + 28, r.y, r.width - 28, r.height), label, St(F.Body, 13, Ws.Text));
            // The click area covers the box plus the measured label width and 40 px, limited to
            // the row width, rather than the whole row.
            if (Click(new Rect(r.x, r.y, Mathf.Min(r.width, Measure(St(F.Body, 13, Ws.Text, TextAnchor.UpperLeft), label) + 40), r.height)))
                on = !on;
            return 32f;
        }
    }
}
