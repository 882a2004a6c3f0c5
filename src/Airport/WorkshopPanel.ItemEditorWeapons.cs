/*
 * Draws the item editor's immediate-mode sections for ranged weapons, firearms, lights, throwing,
 * on-hit statuses and timed effects, and edits the definition objects in place as sliders and
 * chips change. Each method takes a left edge, a running y and a width, adds the height each row
 * helper returns, and gives back the total height used so the caller can stack sections.
 * RangedSettings chains RangedFxSettings, NpcDamageHint, GunSettings, HitStatus and EffectsEditor,
 * and ThrowSettings reuses HitStatus and EffectsEditor. The chosen projectile asset and the open
 * state of its picker live in the panel fields _ieProjectile and _iePickProjectile, so they
 * persist across frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Editor;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        // ---------------- Eigene Waffe ----------------

        /// <summary>Die Fernkampf-Werte.</summary>
        private float RangedSettings(float x, float y, float w, RangedDef rd)
        {
            // The start y is kept so the section can return only its own height as y - top.
            float top = y;
            Caps(new Rect(x, y, w, 16f), Loc.Tr("Was wird verschossen?", "What does it fire?"));
            y += 22f;
            string[] projs = RangedDef.Projectiles;
            // ChipFlow returns its height and the index of the chip clicked this frame in pj. The
            // presets below run only when pj is not negative, so they fire on a click, not on
            // every redraw.
            y += ChipFlow(new Rect(x, y, w, 80f), projs.Select(RangedDef.ProjectileText).ToList(),
                i => rd.Projectile == projs[i], out int pj, 30f, i => UseColor("ranged")) + 10f;
            if (pj >= 0)
            {
                // The presets only push values that belong to another kind of projectile.
                // Switching to bullet with speed 45 gives 140 m/s, gravity 0.15 and cooldown 0.35.
                // A bullet already at 120 keeps its own values because the threshold is 90.
                rd.Projectile = projs[pj];
                // Pfeil vs. Schuss: jede Waffe trifft vom ersten Schuss an richtig (Kugel = gestreckte Flugbahn, Pfeil = fällt)
                if (rd.Projectile == "bullet" && rd.Speed < 90f) { rd.Speed = 140f; rd.Gravity = 0.15f; rd.Cooldown = 0.35f; }
                // ein Pfeil fliegt nie als Kugel weg
                if (rd.Projectile == "arrow" && rd.Speed > 90f) { rd.Speed = 45f; rd.Gravity = 1f; }
                // Zauber: Element setzen, langsam fliegen, keine Schwerkraft
                if (rd.Projectile == "spell")
                {
                    // A spell with no element gets fire. A speed above 60 drops to 28. Gravity is
                    // set to zero every time spell is picked.
                    if (rd.Element.Length == 0) rd.Element = "fire";
                    if (rd.Speed > 60f) rd.Speed = 28f;
                    rd.Gravity = 0f;
                }
                // Picking the model chip opens the asset picker straight away, so the first model
                // frame shows the picker instead of the summary row.
                if (rd.Projectile == "model") _iePickProjectile = true;
            }
            // This branch runs every frame while the projectile is model. It shows either the
            // picker or the current model with its size slider, switched by _iePickProjectile.
            if (rd.Projectile == "model")
            {
                if (_iePickProjectile)
                {
                    Label(new Rect(x, y, w, 20f), Loc.Tr("Geschoss-Modell aus deinen 3D-Assets wählen:", "Pick the projectile model from your 3D assets:"), St(F.Hand, 16, Ws.Accent));
                    y += 26f;
                    // The picker callback keeps the chosen asset in _ieProjectile and closes the
                    // picker. Nothing on rd is written here.
                    y += AssetPicker(x, y, w, "iepickp", a =>
                    {
                        _ieProjectile = a;
                        _iePickProjectile = false;
                    }) + 8f;
                }
                else
                {
                    // The shown name falls back in order: the asset picked in this session, then
                    // the stored ProjectileModel text, then a "none yet" text.
                    string cur = _ieProjectile != null ? _ieProjectile.Title : !string.IsNullOrEmpty(rd.ProjectileModel) ? rd.ProjectileModel : Loc.Tr("noch keins", "none yet");
                    // The name is passed through TerminalText.Esc before it goes between the bold
                    // rich-text tags. The label is 190 units narrower than the row to leave room
                    // for the 180-wide button.
                    Label(new Rect(x, y, w - 190f, 30f), Loc.Tr("Geschoss: ", "Projectile: ") + "<b>" + TerminalText.Esc(cur) + "</b>", St(F.Body, 13, Ws.Text));
                    // Reopening is handed to Later instead of flipping the flag while this branch
                    // is still being drawn.
                    if (Button(new Rect(x + w - 180f, y, 180f, 30f), Loc.Tr("Modell wählen", "Pick model"), Btn.Secondary, Icon.Cube)) Later(() => _iePickProjectile = true);
                    y += 38f;
                    y += SliderRow(x, y, w, Loc.Tr("Geschoss-Größe", "Projectile size"), ref rd.ProjectileScale, 0.1f, 5f, "ie_rps",
                        v => string.Format("×{0:0.0}", v));
                }
            }
            // The effects section also receives the panel's _ie, not only the ranged definition.
            y += RangedFxSettings(x, y, w, _ie, rd);
            y += SliderRow(x, y, w, Loc.Tr("Schaden (Verletzung)", "Damage (injury)"), ref rd.Damage, 0f, 1f, "ie_rd",
                v => v < 0.005f ? Loc.Tr("keiner", "none") : ItemDef.Pct(v));
            y += NpcDamageHint(x, y, w, rd.Damage);
            y += SliderRow(x, y, w, Loc.Tr("Tempo", "Speed"), ref rd.Speed, 5f, 250f, "ie_rv", v => v.ToString("0") + " m/s");
            y += SliderRow(x, y, w, Loc.Tr("Schwerkraft", "Gravity"), ref rd.Gravity, 0f, 2f, "ie_rg", v => v < 0.02f ? Loc.Tr("fliegt gerade", "flies straight") : "×" + v.ToString("0.00"));
            // The ammo slider only exists without a magazine. With a magazine, GunSettings shows
            // spare ammo instead.
            if (rd.Magazine <= 0)
            {
                // Shots of -1 means unlimited and maps to the slider's extra top step of 101. A
                // slider value of 100.6 rounds to 101, which is above 100, so Shots becomes -1. A
                // value of 37.6 stores 38.
                float sh = rd.Shots < 0 ? 101f : rd.Shots;
                y += SliderRow(x, y, w, Loc.Tr("Schuss (Munition)", "Shots (ammo)"), ref sh, 1f, 101f, "ie_rs",
                    v => Mathf.RoundToInt(v) > 100 ? Loc.Tr("unbegrenzt", "unlimited") : Mathf.RoundToInt(v).ToString());
                rd.Shots = Mathf.RoundToInt(sh) > 100 ? -1 : Mathf.RoundToInt(sh);
            }
            y += SliderRow(x, y, w, Loc.Tr("Spannen (halten)", "Draw (hold)"), ref rd.Charge, 0f, 3f, "ie_rc", v => v < 0.05f ? Loc.Tr("sofort", "instant") : v.ToString("0.0") + " s");
            y += SliderRow(x, y, w, Loc.Tr("Abklingzeit", "Cooldown"), ref rd.Cooldown, 0.05f, 4f, "ie_rcd", v => v.ToString("0.00") + " s");
            // The hint shows 1 / cooldown with the cooldown floored at 0.05, so it never reads
            // more than 20. A cooldown of 0.35 shows 2.9. It sits 6 units up, under the slider
            // row, and the y += 14 reserves its space.
            Label(new Rect(x + w * 0.36f, y - 6f, w * 0.64f, Gap), Loc.Tr("höchstens " + EditorUi.UiNum(1f / Mathf.Max(0.05f, rd.Cooldown), "0.#") + " Schuss pro Sekunde", "at most " + EditorUi.UiNum(1f / Mathf.Max(0.05f, rd.Cooldown), "0.#") + " shots per second"),
                St(F.Body, 11, Ws.Muted));
            y += 14f;
            y += SliderRow(x, y, w, Loc.Tr("Streuung", "Spread"), ref rd.Spread, 0f, 15f, "ie_rsp", v => v < 0.1f ? Loc.Tr("genau", "exact") : v.ToString("0.0") + "°");
            y += SliderRow(x, y, w, Loc.Tr("Rückstoß beim Ziel", "Knockback on target"), ref rd.Knockback, 0f, 60f, "ie_rk", v => v < 0.5f ? "–" : v.ToString("0"));
            y += SliderRow(x, y, w, Loc.Tr("Umwerfen", "Knock down"), ref rd.Fall, 0f, 5f, "ie_rf", v => v < 0.05f ? Loc.Tr("nein", "no") : v.ToString("0.0") + " s");
            y += SliderRow(x, y, w, Loc.Tr("Rückstoß beim Schützen", "Recoil on shooter"), ref rd.Recoil, 0f, 40f, "ie_rr", v => v < 0.5f ? "–" : v.ToString("0"));
            // GunSettings returns 0 for a weapon with a draw time. The Charge slider is drawn
            // above it, so a draw time just set hides the firearm block in the same frame.
            y += GunSettings(x, y, w, rd);
            // The break-when-empty option needs a finite shot count and no magazine. Unlimited
            // ammo (-1) hides it, as does a magazine, and the magazine value is the one
            // GunSettings just wrote this frame.
            if (rd.Shots > 0 && rd.Magazine <= 0)
            {
                y += CheckRow(x, y, w, Loc.Tr("Leer geschossen = Item weg", "Empty = item disappears"), ref rd.BreakWhenEmpty);
                Label(new Rect(x + 28f, y - 8f, w - 28f, Gap), Loc.Tr("gilt nach dem letzten von " + rd.Shots + " Schuss (Munition oben)", "applies after the last of " + rd.Shots + " shots (ammo above)"), St(F.Body, 11, Ws.Muted));
                y += 14f;
            }
            y += 8f;
            // The "ie_r…" slider ids keep these rows apart from the throw section's "ie_t…" rows,
            // which use the same helpers.
            y += HitStatus(x, y, w, rd.Status, "ie_rst");
            y += EffectsEditor(x, y, w, rd.Effects, "ie_rfx", true);
            return y - top;
        }

        /// <summary>Die Schusswaffen-Werte (Magazin, Nachladen, Schrot, Kopftreffer, Zielfernrohr, laufen, automatisch) – nicht bei einer Waffe zum Spannen.</summary>
        private float GunSettings(float x, float y, float w, RangedDef rd)
        {
            float top = y;
            // The check returns before anything is drawn, the divider included, so a bow adds no
            // height at all.
            if (rd.Charge > 0f) return 0f;    // ein Bogen hat nichts davon
            y += 6f;
            Fill(new Rect(x, y, w, 1f), Ws.LineSoft, 0f);
            y += 10f;
            Caps(new Rect(x, y, w, 16f), Loc.Tr("Schusswaffe", "Firearm"));
            y += 22f;
            y += CheckRow(x, y, w, Loc.Tr("Dauerfeuer (Taste halten = feuert im Takt der Abklingzeit)", "Full auto (hold = fires at the cooldown rate)"), ref rd.Automatic);
            // The magazine is an int edited through a float copy and rounded back. A value of 0 or
            // below means no magazine.
            float mg = rd.Magazine;
            y += SliderRow(x, y, w, Loc.Tr("Magazin", "Magazine"), ref mg, 0f, 100f, "ie_gm", v => Mathf.RoundToInt(v) <= 0 ? Loc.Tr("aus (Munition oben)", "off (ammo above)") : Mathf.RoundToInt(v).ToString());
            rd.Magazine = Mathf.RoundToInt(mg);
            if (rd.Magazine > 0)
            {
                // ohne Magazin ist „Munition" die ganze Waffe (≤ 100 Schuss); mit Magazin ist es die Reserve, die man dabei hat
                float re = rd.Reserve < 0 ? 301f : rd.Reserve;
                // Reserve uses the same unlimited scheme as Shots. -1 is shown as 301, and
                // anything that rounds above 300 is stored back as -1.
                y += SliderRow(x, y, w, Loc.Tr("Ersatzmunition", "Spare ammo"), ref re, 0f, 301f, "ie_gr",
                    v => Mathf.RoundToInt(v) > 300 ? Loc.Tr("unbegrenzt", "unlimited") : Mathf.RoundToInt(v).ToString());
                rd.Reserve = Mathf.RoundToInt(re) > 300 ? -1 : Mathf.RoundToInt(re);
                y += SliderRow(x, y, w, Loc.Tr("Nachladen", "Reload"), ref rd.Reload, 0.3f, 6f, "ie_grl", v => v.ToString("0.0") + " s");
                // The hint sits 6 units up, under the reload slider, and the y += 14 below
                // reserves its space.
                Label(new Rect(x + w * 0.36f, y - 6f, w * 0.64f, Gap), Loc.Tr("Taste " + ForgeGunplay.KeyName + " oder Klick ins leere Magazin – Wegstecken bricht ab",
                    "Key " + ForgeGunplay.KeyName + " or click with an empty magazine – holstering cancels"), St(F.Body, 11, Ws.Muted));
                y += 14f;
            }
            float pe = rd.Pellets;
            // Pellets are rounded to an int. The value 1 means a single bullet, and the label
            // reads that as one.
            y += SliderRow(x, y, w, Loc.Tr("Kugeln je Schuss (Schrot)", "Pellets per shot (shotgun)"), ref pe, 1f, 16f, "ie_gp",
                v => Mathf.RoundToInt(v) <= 1 ? Loc.Tr("eine", "one") : Mathf.RoundToInt(v) + " – " + Loc.Tr("Streuung = Garbe", "spread = cone"));
            rd.Pellets = Mathf.RoundToInt(pe);
            // The label previews the headshot damage capped at 100 %. Damage 0.4 with ×3 gives
            // 1.2, which is capped to 1 and shown as full.
            y += SliderRow(x, y, w, Loc.Tr("Kopftreffer", "Headshot"), ref rd.Headshot, 1f, 6f, "ie_gh",
                v => v < 1.05f ? Loc.Tr("wie Körper", "like body") : "×" + v.ToString("0.0") + " = " + ItemDef.Pct(Mathf.Min(1f, rd.Damage * v)));
            // A stored zoom of 0 means no scope, and the slider shows it as 1. On the way back,
            // anything under 1.1 is stored as 0, so a slider left at 1.05 leaves no scope.
            float zo = rd.Zoom < 1.1f ? 1f : rd.Zoom;
            y += SliderRow(x, y, w, Loc.Tr("Zielfernrohr (rechte Maustaste)", "Scope (right mouse)"), ref zo, 1f, 8f, "ie_gz",
                v => v < 1.1f ? Loc.Tr("keins", "none") : "×" + v.ToString("0.0") + " – " + Loc.Tr("streut darin ein Zehntel", "a tenth of the spread"));
            rd.Zoom = zo < 1.1f ? 0f : zo;
            y += SliderRow(x, y, w, Loc.Tr("Streuung beim Laufen", "Spread while moving"), ref rd.MoveSpread, 0f, 15f, "ie_gms",
                v => v < 0.1f ? "–" : "+" + v.ToString("0.0") + "°");      // die Mündung wackelt, solange man läuft
            // The muzzle climb is in degrees per shot. Values under 0.05 are labelled as none.
            y += SliderRow(x, y, w, Loc.Tr("Hochreißen je Schuss", "Muzzle climb per shot"), ref rd.Kick, 0f, 8f, "ie_gk", v => v < 0.05f ? "–" : v.ToString("0.0") + "°");
            return y - top;
        }

        /// <summary>Eine Lichtquelle, die am Item mitfliegt.</summary>
        private float LightSettings(float x, float y, float w, LorviNex.Build.Items.ItemDef d)
        {
            float top = y;
            y += 6f;
            Fill(new Rect(x, y, w, 1f), Ws.LineSoft, 0f);
            y += 12f;
            // Whether LightCfg exists is the on switch for the light. The previous state is kept
            // so a new LightDef is only built in the frame the box changes.
            bool on = d.LightCfg != null;
            var was = on;
            y += CheckRow(x, y, w, Loc.Tr("Leuchtet (Licht am Item – Taschenlampe, Laterne, Leuchtschwert)", "Glows (light on the item – flashlight, lantern, glowing sword)"), ref on);
            // Ticking the box creates a clamped LightDef. Its mode is toggle only when the item
            // has no use effect, and always otherwise. Unticking sets LightCfg to null, which
            // drops every light setting.
            if (on != was) d.LightCfg = on ? new LightDef { Mode =
                d.UseKind == "none" ? "toggle" : "always" }.Clamped() : (LightDef)null;      // mit Wirkung ist immer „always"
            var lg = d.LightCfg;
            // Without a light the section ends after the checkbox row.
            if (lg == null) return y - top;
            Caps(new Rect(x, y, w, 16f), Loc.Tr("Art des Lichts", "Kind of light")); y += 22f;
            int typeSel = Segmented(new Rect(x, y, Mathf.Min(w, 460f), 34f),
                new[] { Loc.Tr("Lichtkegel (Taschenlampe)", "Cone (flashlight)"), Loc.Tr("Rundum (Laterne)", "All around (lantern)") }, lg.Type == "point" ? 1 : 0);
            // A negative result means no segment was clicked. Any stored type other than "point"
            // is shown and treated as the cone.
            if (typeSel >= 0) lg.Type = typeSel == 1 ? "point" : "spot";
            y += 44f;
            // The on/off mode is only offered when the item has no use effect. Otherwise a note
            // takes its place and the mode is not touched here.
            if (d.UseKind == "none")
            {
                int modeSel = Segmented(new Rect(x, y, Mathf.Min(w, 460f), 34f),
                    new[] { Loc.Tr("Klick schaltet an/aus", "Click switches on/off"), Loc.Tr("Leuchtet immer", "Always on") }, lg.Mode == "always" ? 1 : 0);
                if (modeSel >= 0) lg.Mode = modeSel == 1 ? "always" : "toggle";
                y += 44f;
            }
            else
            {
                Label(new Rect(x, y, w, 20f), Loc.Tr("Mit Wirkung leuchtet es immer, solange es da ist (der Klick gehört der Wirkung).", "With an effect it always glows (the click belongs to the effect)."), St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft, true));
                y += 26f;
            }
            // The start-on option is only drawn for a toggle light on an item without a use
            // effect.
            if (lg.Mode == "toggle" && d.UseKind == "none") y += CheckRow(x, y, w, Loc.Tr("Beim Aufheben schon an", "Already on when picked up"), ref lg.StartOn);
            y += SliderRow(x, y, w, Loc.Tr("Reichweite", "Range"), ref lg.Range, 2f, 80f, "ie_lr", v => v.ToString("0") + " m");
            // The cone width only applies to a spot light, so point lights skip this row.
            if (lg.Type == "spot") y += SliderRow(x, y, w, Loc.Tr("Kegelbreite", "Cone width"), ref lg.Angle, 10f, 120f, "ie_la", v => v.ToString("0") + "°");
            y += SliderRow(x, y, w, Loc.Tr("Helligkeit", "Brightness"), ref lg.Intensity, 0.5f, 30f, "ie_li", v => v.ToString("0.#"));
            Caps(new Rect(x, y, w, 16f), Loc.Tr("Farbe", "Color")); y += 22f;
            // Each LightColors entry holds an HTML colour in Item1 and the German and English
            // labels in Item2 and Item3. The match is case-insensitive, and a chip is tinted only
            // if its colour string parses.
            y += ChipFlow(new Rect(x, y, w, 70f), LightColors.Select(c => Loc.Tr(c.Item2, c.Item3)).ToList(),
                i => string.Equals(lg.Color, LightColors[i].Item1, StringComparison.OrdinalIgnoreCase),
                out int ci, 26f, i => ColorUtility.TryParseHtmlString(LightColors[i].Item1, out var c) ? c : (Color?)null) + 8f;
            if (ci >= 0) lg.Color = LightColors[ci].Item1;
            // Battery is stored in seconds with -1 for unlimited, while the slider works in
            // minutes with 31 as the unlimited step. 900 s shows as 15. A slider value of 2.25
            // stores 135 s, and 30.7 stores -1.
            float bat = lg.Battery < 0 ? 31f : lg.Battery / 60f;      // ab über 30 Minuten heißt es „unbegrenzt"
            y += SliderRow(x, y, w, Loc.Tr("Batterie", "Battery"), ref bat, 0.5f, 31f, "ie_lb",
                v => v > 30.5f ? Loc.Tr("unbegrenzt", "unlimited") : Loc.Tr(v.ToString("0.#") + " min", v.ToString("0.#") + " min"));
            lg.Battery = bat > 30.5f ? -1f : Mathf.Round(bat * 60f);
            // The depletion hint and its 14 units of spacing appear only for a finite battery.
            if (lg.Battery > 0f) Label(new Rect(x + w * 0.36f, y - 6f, w * 0.64f, Gap), Loc.Tr("Restbalken am Inventarplatz, am Ende schwächer und flackernd, leer = aus", "Bar on the inventory slot, dimmer and flickering near the end, empty = off"), St(F.Body, 11, Ws.Muted));
            if (lg.Battery > 0f) y += 14f;
            y += SliderRow(x, y, w, Loc.Tr("Flackern", "Flicker"), ref lg.Flicker, 0f, 1f, "ie_lf", v => v < 0.02f ? Loc.Tr("ruhig", "steady") : ItemDef.Pct(v));      // defekte Lampe / Flamme
            if (lg.Type == "spot")
            {
                y += SliderRow(x, y, w, Loc.Tr("Strahl im Nebel", "Beam in fog"), ref lg.Beam, 0f, 1f, "ie_lbm", v => v < 0.02f ? Loc.Tr("unsichtbar", "invisible") : ItemDef.Pct(v));
                // ohne Nebel ist ein fester Strahl auf dieser Engine praktisch unsichtbar – darauf weisen wir hin
                Label(new Rect(x + w * 0.36f, y - 6f, w * 0.64f, Gap), Loc.Tr("ohne Nebel kaum zu sehen – je dichter der Nebel, desto deutlicher", "barely visible without fog – the denser the fog, the clearer"), St(F.Body, 11, Ws.Muted));
                y += 14f;
                // The dust slider is only offered once the beam is above the 0.02 "invisible"
                // cut-off.
                if (lg.Beam > 0.02f)
                    y += SliderRow(x, y, w, Loc.Tr("Staub im Strahl", "Dust in the beam"), ref lg.Dust, 0f, 1f, "ie_ld", v => v < 0.02f ? Loc.Tr("keiner", "none") : ItemDef.Pct(v));
            }
            y += CheckRow(x, y, w, Loc.Tr("Wirft Schatten", "Casts shadows"), ref lg.Shadows);
            lg.Clamped();
            // The extra 6 units pad the bottom of the light block.
            return y - top + 6f;
        }

        /// <summary>Die Wurf-Werte – das Werfen selbst kann jeder Gegenstand.</summary>
        private float ThrowSettings(float x, float y, float w, ThrowDef t)
        {
            float top = y;
            // The intro text takes a fixed 40-unit box and y advances by 44, so a longer wrapped
            // translation is not given more room.
            Label(new Rect(x, y, w, 40f), Loc.Tr("Werfen geht mit jedem Gegenstand (Taste halten, loslassen). Hier stellst du ein, was beim Treffer passiert.", "Any item can be thrown (hold the key, release). Here you set what happens on a hit."), St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true));
            y += 44f;
            // Throw force is a multiplier from 0.2 to 3 and is labelled as ×n.
            y += SliderRow(x, y, w, Loc.Tr("Wurfkraft", "Throw force"), ref t.Force, 0.2f, 3f, "ie_tf", v => "×" + v.ToString("0.0"));
            y += SliderRow(x, y, w, Loc.Tr("Schaden (Verletzung)", "Damage (injury)"), ref t.Damage, 0f, 1f, "ie_td", v => v < 0.005f ? Loc.Tr("keiner", "none") : ItemDef.Pct(v));
            y += NpcDamageHint(x, y, w, t.Damage);
            y += SliderRow(x, y, w, Loc.Tr("Rückstoß", "Knockback"), ref t.Knockback, 0f, 80f, "ie_tk", v => v < 0.5f ? "–" : v.ToString("0"));
            y += SliderRow(x, y, w, Loc.Tr("Umwerfen", "Knock down"), ref t.Fall, 0f, 5f, "ie_tfl", v => v < 0.05f ? Loc.Tr("nein", "no") : v.ToString("0.0") + " s");
            y += CheckRow(x, y, w, Loc.Tr("Zerbricht beim Aufprall", "Shatters on impact"), ref t.BreakOnHit);
            // Shatter and explode are separate flags, so both can be set at once.
            y += CheckRow(x, y, w, Loc.Tr("Explodiert beim Aufprall (wie Dynamit)", "Explodes on impact (like dynamite)"), ref t.Explode);
            y += 8f;
            // The "ie_t…" ids keep the throw section's status and effect sliders apart from the
            // ranged ones.
            y += HitStatus(x, y, w, t.Status, "ie_tst");
            y += EffectsEditor(x, y, w, t.Effects, "ie_tfx", true);
            return y - top;
        }

        /// <summary>Die Zustände, die der Getroffene zusätzlich bekommt (ein Regler je Zustand).</summary>
        private float HitStatus(float x, float y, float w, Dictionary<string, float> status, string id)
        {
            float top = y;
            Caps(new Rect(x, y, w, 16f), Loc.Tr("Beim Getroffenen zusätzlich", "Also on the target"));
            y += 22f;
            // Rows follow the fixed order of HitKeys, whatever is in the dictionary. A missing key
            // is shown as 0.
            foreach (var key in HitKeys)
            {
                float cur = status.TryGetValue(key, out var v) ? v : 0f;
                // The slider id joins the section id and the status key, so each row keeps its own
                // slider state.
                y += SliderRow(x, y, w, StatusLabel(key), ref cur, 0f, 1f, id + key, t => t < 0.01f ? "–" : "+" + ItemDef.Pct(t));
                // Values under 0.01 count as off and their key is removed. Others are rounded to
                // two decimals, so 0.347 is stored as 0.35. The dictionary therefore only holds
                // non-zero entries, and removing is safe because the loop runs over HitKeys, not
                // over status.
                cur = cur < 0.01f ? 0f : Mathf.Round(cur * 100f) / 100f;
                if (cur == 0f) status.Remove(key);
                else status[key] = cur;
            }
            return y - top + 6f;
        }

        /// <summary>Kopf, Liste und Hinzufügen für die Spiel-Effekte.</summary>
        private float EffectsEditor(float x, float y, float w, List<EffectDef> effects, string id, bool onTarget)
        {
            float top = y;
            Caps(new Rect(x, y, w, 16f), onTarget ? Loc.Tr("Effekte beim Getroffenen", "Effects on the target") : Loc.Tr("Effekte", "Effects"));
            y += 22f;
            for (int i = 0; i < effects.Count; i++)
            {
                var ef = effects[i];
                // These four types have no strength, so they get a compact 44-unit card. Every
                // other type gets a 76-unit card with a second row for strength.
                var crd = new Rect(x, y, w, ef.Type == "infiniteStamina" || ef.Type == "invincible" || ef.Type == "numb" || ef.Type == "blind" ? 44f : 76f);
                Fill(crd, new Color(1f, 1f, 1f, 0.03f), 8f);
                IconAt(new Rect(crd.x + 10f, crd.y + 12f, Gap, Gap), Icon.Spark, Ws.Accent);
                Label(new Rect(crd.x + 36f, crd.y + 8f, w * 0.30f, 26f), EffectDef.TypeName(ef.Type), St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft, false, true));
                ef.Seconds = Slider(new Rect(crd.x + w * 0.36f, crd.y + 11f, w * 0.38f, 20f), ef.Seconds, 1f, 120f, id + i + "s");
                Label(new Rect(crd.x + w * 0.76f, crd.y + 8f, w * 0.14f, 26f), ef.Seconds.ToString("0") + " s", St(F.Body, 13, Ws.Accent, TextAnchor.MiddleRight, false, true));
                // The clicked effect is removed by reference through Later, not while this for
                // loop is still indexing the list.
                if (IconButton(new Rect(crd.xMax - 34f, crd.y + 8f, 28f, 28f), Icon.Cross, Btn.Ghost, false))
                { var gone = ef; Later(() => effects.Remove(gone)); }
                if (crd.height > 50f)
                {
                    // The strength ranges depend on the type. Speed runs from -0.9 to 2 and low
                    // gravity from 1 to 3. Bonus stamina runs from 0.001 to 1, and every other
                    // type from 0.001 to 0.1.
                    float lo = ef.Type == "speed" ? -0.9f : ef.Type == "lowGravity" ? 1f : 0.001f;
                    float hi = ef.Type == "speed" ? 2f : ef.Type == "lowGravity" ? 3f : ef.Type == "bonusStamina" ? 1f : 0.1f;
                    Label(new Rect(crd.x + 36f, crd.y + 40f, w * 0.30f, 26f), Loc.Tr("Stärke", "Strength"), St(F.Body, 12, Ws.Muted));
                    ef.Amount = Slider(new Rect(crd.x + w * 0.36f, crd.y + 43f, w * 0.38f, 20f), ef.Amount, lo, hi, id + i + "a");
                    // Speed is shown as a signed percent, so -0.25 reads "−25 %". Low gravity
                    // shows as a rounded level, bonus stamina as a percentage, and other types as
                    // percent per second, so 0.02 reads "2 %/s".
                    string am = ef.Type == "speed" ? (ef.Amount < 0 ? Loc.Tr("−" + (-ef.Amount * 100f).ToString("0") + " %", "−" + (-ef.Amount * 100f).ToString("0") + " %") : "+" + (ef.Amount * 100f).ToString("0") + " %")
                              : ef.Type == "lowGravity" ? Loc.Tr("Stufe " + Mathf.RoundToInt(ef.Amount), "level " + Mathf.RoundToInt(ef.Amount)) : ef.Type == "bonusStamina" ? ItemDef.Pct(ef.Amount) : Loc.Tr((ef.Amount * 100f).ToString("0.#") + " %/s", (ef.Amount * 100f).ToString("0.#") + " %/s");
                    Label(new Rect(crd.x + w * 0.76f, crd.y + 40f, w * 0.14f, 26f), am, St(F.Body, 12, Ws.Accent, TextAnchor.MiddleRight));
                }
                y += crd.height + 6f;
            }
            // Only types not yet in the list are offered, so each type appears at most once. The
            // add chips disappear once six effects exist.
            var avail = EffectDef.Types.Where(t => effects.All(e => e.Type != t)).ToList();
            if (avail.Count > 0 && effects.Count < 6)
            {
                // The selected predicate is null, so no add chip is shown as selected. ni is the
                // clicked chip, or negative for none.
                y += ChipFlow(new Rect(x, y, w, 120f), avail.Select(t => "+ " + EffectDef.TypeName(t)).ToList(), null, out int ni, 26f) + 6f;
                if (ni >= 0)
                {
                    var t = avail[ni];
                    // A new effect lasts 5 s for invincible, 8 s for numb and blind, and 15 s
                    // otherwise. Its strength defaults to 0.5 for speed, 1 for low gravity, 0.3
                    // for bonus stamina and 0.02 otherwise, and it is added through Later.
                    var fx = new EffectDef { Type = t, Seconds = t == "invincible" ? 5f : t == "numb" || t == "blind" ? 8f : 15f, Amount = t == "speed" ? 0.5f : t == "lowGravity" ? 1f : t == "bonusStamina" ? 0.3f : 0.02f };
                    Later(() => effects.Add(fx));
                }
            }
            // Like HitStatus, the height includes 6 units of bottom padding.
            return y - top + 6f;
        }
    }
}
