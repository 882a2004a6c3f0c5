/*
 * Draws editor controls for night-sky color slots and for ball and kick rules, and builds the
 * short summary strings shown for sky, time, color and sun settings. Every rule control follows
 * one pattern: read the current value from a snapshot (g.KickR or g.BallR), show a slider or
 * toggle, and write only when the control moves past a small threshold. Such writes round the
 * value to the control's step and go through GmSetKickRules or GmEdit. Each ball edit first
 * assigns s.BallR to s.BallRules and only then sets one field on it. GmBallRules embeds
 * GmKickRules when shooting and tackling are both on, passing false so the mutator-only sliders
 * stay hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Format;
using LorviNex.Generation;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        /// <summary>
        /// Draws NightSlotKeys as chips, three to a row, each with a color swatch and a label; the
        /// active chip is the one equal to _skyNightSlot.
        /// </summary>
        void MpNightSlots(SkySpec sky)
        {
            // The clicked key is held here and stored in _skyNightSlot only after every row is
            // drawn, so all chips in this pass use the same active style.
            string pick = null;
            // Steps through the keys three at a time; with 7 keys, r0 is 0, 3 and 6, and the last
            // row gets r1 = 1.
            for (int r0 = 0; r0 < NightSlotKeys.Length; r0 += 3)
            {
                int r1 = Mathf.Min(3, NightSlotKeys.Length - r0);
                Rect row = Line(24f);
                // Three equal widths with two 4-pixel gaps taken from the row: a 308-pixel row
                // gives w = 100, with chips at x, x+104 and x+208. A short last row keeps these
                // widths and leaves the rest of the row empty.
                float w = (row.width - 8f) / 3f;
                for (int i = 0; i < r1; i++)
                {
                    string key = NightSlotKeys[r0 + i];
                    string label = NightSlotLabel(key);
                    string value = NightSlotValue(sky, key);
                    GUIStyle st = _skyNightSlot == key ? _chipActive : _chip;
                    Rect r = new Rect(row.x + i * (w + 4f), row.y, w, 24f);
                    // The tooltip is built only on repaint while hovered. The aurora and meteor
                    // keys get longer names, and the two nebula keys prefix their label.
                    if (IsRepaint && Hover(r))
                    {
                        string nice = key == "auroraLow" ? Loc.Tr("Polarlicht, Saum unten", "Aurora, lower hem") : key == "auroraHigh" ? Loc.Tr("Polarlicht, Spitzen oben", "Aurora, upper tips") : key == "meteors" ? Loc.Tr("Sternschnuppen", "Shooting stars") : key == "nebula" || key == "nebula2" ? Loc.Tr("Sternennebel, ", "Nebula, ") + label : label;
                        // Shows the hex form when the slot value parses as a color, otherwise
                        // marks the slot as using the default.
                        Tip(r, LookApplier.TryParse(value, out Color shown) ? nice + ": " + LookApplier.ToHex(shown) : Loc.Tr(nice + ": Vorgabe", nice + ": default"));
                    }
                    // The button has empty content; the swatch and label are painted over it in
                    // the repaint step below.
                    if (GUI.Button(r, GUIContent.none, st)) pick = key;
                    if (IsRepaint)
                    {
                        float textL = r.x + st.padding.left;
                        // Draws a 12-pixel swatch centered vertically; when the slot has no value,
                        // NightSlotDefault(key) supplies the color.
                        MpSwatch(new Rect(textL, r.y + (r.height - 12f) * 0.5f, 12f, 12f), value ?? NightSlotDefault(key));
                        // The padding cancels out: textX = r.x + 17, so the label always starts 17
                        // pixels from the chip's left edge, 5 pixels past the swatch.
                        float textX = textL + 12f + 5f - st.padding.left;
                        DrawButtonContent(new Rect(textX, r.y, r.xMax - textX, r.height), label, st, IconId.None, TextAnchor.MiddleLeft);
                    }
                }
                LayoutSpace(4f);
            }
            if (pick != null) _skyNightSlot = pick;
        }

        //! Kurzform der Nachtwerte
        static string MpNightSummary(SkySpec sky)
        {
            // Counts five night features whose value is above 0.001, with a missing value counting
            // as 0. Stars 0.5, meteors 0.2 and the rest unset give "2 of 5 on". Space is reported
            // separately: with nothing counted the result is "space", or "off" when space is also
            // unset.
            int n = 0;
            if (sky.Stars.GetValueOrDefault() > 0.001f) n++;
            if (sky.Aurora.GetValueOrDefault() > 0.001f) n++;
            if (sky.Meteors.GetValueOrDefault() > 0.001f) n++;
            if (sky.MilkyWay.GetValueOrDefault() > 0.001f) n++;
            if (sky.Nebula.GetValueOrDefault() > 0.001f) n++;
            string space = sky.Space.GetValueOrDefault() > 0.001f ? Loc.Tr("Weltall", "space") : null;
            if (n == 0)
                return space ?? Loc.Tr("aus", "off");
            string mix = Loc.Tr(n + " von 5 an", n + " of 5 on");
            return space == null ? mix : space + " · " + mix;
        }

        /// <summary>
        /// Builds a slot tooltip; a value that does not parse as a color is described as the game's
        /// own color.
        /// </summary>
        static string MpSlotTip(string label, string value)
        {
            if (!LookApplier.TryParse(value, out var c)) return Loc.Tr(label + ": Farbe des Spiels", label + ": the game's color");
            // When InColorDisplay returns the value unchanged, the parsed color's hex is shown;
            // otherwise its display form is used.
            string shown = InColorDisplay(value);
            return label + ": " + (shown == value ? LookApplier.ToHex(c) : shown);
        }

        //! Farbfläche in einem Rahmen – in der Listenzeile zeigt es, welche im Spiel genutzt wird.
        static void MpSwatch(Rect r, string value)
        {
            // Draws only during repaint, so it can be called from layout code without side
            // effects.
            if (!IsRepaint) return;
            Color old = GUI.color;
            bool has = LookApplier.TryParse(value, out Color c);
            // The frame is dark when the value parses, and faint when it does not, which leaves an
            // empty frame with no fill.
            GUI.color = has ? new Color(0, 0, 0, 0.7f) : Pal.Faint;
            // The four 1-pixel edges are drawn with the white texture tinted by GUI.color.
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.yMax - 1, r.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.y, 1, r.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax - 1, r.y, 1, r.height), Texture2D.whiteTexture);

            if (has)
            {
                // The fill takes the parsed RGB but keeps the current GUI alpha, so the color's
                // own alpha is not shown.
                GUI.color = new Color(c.r, c.g, c.b, old.a);
                GUI.DrawTexture(new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2), Texture2D.whiteTexture);
            }
            // Restores GUI.color so later controls are not tinted.
            GUI.color = old;
        }

        //! Kurze Zusammenfassung: welches Preset, welche Uhrzeit.
        string MpSkySummary(SkySpec sky)
        {
            // A null sky means no sky overrides, so only the game-default text is returned.
            if (sky == null) return Loc.Tr("wie im Spiel", "game default");
            // A fixed time shows as a clock; no time means the sky follows the day cycle.
            string clock = sky.Time.HasValue ? MpClock(sky.Time.Value) : Loc.Tr("Tageslauf", "day cycle");
            return (sky.Preset != null ? PresetLabel(sky.Preset) + " · " : "") + clock;
        }

        static string MpTimeSummary(SkySpec sky, float speed)
        {
            // The pace label is "×" followed by the speed formatted with at most one decimal.
            string pace = "×" + UiNum(speed, "0.#");
            if (!sky.Time.HasValue) return Loc.Tr("Tageslauf ", "day cycle ") + pace;
            string clock = MpClock(sky.Time.Value);
            // With a fixed time, the pace is appended only when speed is above 0.
            return speed > 0f ? clock + " · " + pace : clock;
        }

        static string MpColorSummary(SkySpec sky)
        {
            // Counts how many of the three gradient colors are set, treating null and empty the
            // same.
            int n = (!string.IsNullOrEmpty(sky.Top) ? 1 : 0) + (!string.IsNullOrEmpty(sky.Mid) ? 1 : 0) + (!string.IsNullOrEmpty(sky.Bottom) ? 1 : 0);
            return n == 0 ? Loc.Tr("wie im Spiel", "game colors") : Loc.Tr($"{n} von 3 eigen", $"{n} of 3 custom");
        }

        /// <summary>
        /// A missing sun intensity is shown as 1 and a missing haze as 0.
        /// </summary>
        static string MpSunSummary(SkySpec sky) => Loc.Tr(
            "Stärke " + UiNum(sky.SunIntensity.GetValueOrDefault(1f), "0.##") + " · Dunst " + UiNum(sky.Haze.GetValueOrDefault(), "0.##"),
            "intensity " + UiNum(sky.SunIntensity.GetValueOrDefault(1f), "0.##") + " · haze " + UiNum(sky.Haze.GetValueOrDefault(), "0.##"));

        static string MpClock(float hours)
        {
            // Wraps any hour count into [0, 24): 25.5 gives 1.5, shown as "01:30", and -1 gives
            // "23:00".
            float h = Mathf.Repeat(hours, 24f);
            int hh = Mathf.FloorToInt(h);
            int mm = Mathf.RoundToInt((h - hh) * 60f);
            // Rounding can yield 60 minutes: 23.995 gives hh 23 and mm 60, which carries over to
            // "00:00".
            if (mm >= 60) { mm -= 60; hh = (hh + 1) % 24; }
            return $"{hh:00}:{mm:00}";
        }

        //! Flächenfarben – Feldnamen: top/mid/bottom.
        private static string SlotValue(SkySpec s, string slot) =>
            slot == "top" ? s.Top : slot == "mid" ? s.Mid : s.Bottom;
        /// <summary>
        /// As in SlotValue, any slot name other than "top" or "mid" addresses Bottom.
        /// </summary>
        private static void SetSlot(SkySpec s, string slot, string v)
        { if (slot == "top") s.Top = v; else if (slot == "mid") s.Mid = v; else s.Bottom = v; }

        //! Preset-Name hübsch, sonst der rohe Schlüssel.
        static string PresetLabel(string name)
        {
            // Compares case-insensitively; the first matching preset's label wins.
            foreach (var p in ForgeSky.Presets)
                if (string.Equals(p.Item1, name, StringComparison.OrdinalIgnoreCase))
                    return p.Item2;
            return name;
        }

        //! Der Kick (= der Stoß einer Spielfigur).
        void GmKickRules(GameSpec g, bool mutator)
        {
            // k is read once, so any value written during this pass shows up on the next draw.
            var k = g.KickR;
            InCaption(Loc.Tr("Tritt", "Kick"),
                Loc.Tr("Was ein Treffer anrichtet. Gilt für alle Spieler; der Getroffene prüft Teamregeln und Schonzeit selbst.",
                       "What a hit does. Applies to every player; the victim checks team rules and grace time itself."));
            float kb = Slider(Loc.Tr("Rückstoß", "Knockback"), k.Knockback, 0f, 25f, "m/s");
            // Example: knockback 7 dragged to 7.37 differs by 0.37, more than 0.1, so it is stored
            // as round(14.74) / 2 = 7.5, in half-m/s steps.
            if (Mathf.Abs(kb - k.Knockback) > .1f) { float v = Mathf.Round(kb * 2f) / 2f; GmSetKickRules(r => r.Knockback = v); }
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Tempo, mit dem der Getroffene wegfliegt. 0 = nur umfallen. Vorgabe 7.", "Speed the victim flies away with. 0 = just falls over. Default 7."));
            float lf = Slider(Loc.Tr("Anheben", "Lift"), k.Lift, 0f, 1.5f, "");
            // Lift is stored in steps of 0.05.
            if (Mathf.Abs(lf - k.Lift) > .02f) { float v = Mathf.Round(lf * 20f) / 20f; GmSetKickRules(r => r.Lift = v); }
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Anteil nach oben: 0 = flach, 1 = schräg (45°).", "Upward share: 0 = flat, 1 = diagonal (45°)."));
            float fl = Slider(Loc.Tr("Umfallen", "Knockdown"), k.Fall, 0f, 4f, "s");
            if (Mathf.Abs(fl - k.Fall) > .04f) { float v = Mathf.Round(fl * 10f) / 10f; GmSetKickRules(r => r.Fall = v); }
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("So lange liegt der Getroffene am Boden (0 = bleibt stehen).", "How long the victim lies on the ground (0 = stays up)."));
            float dm = Slider(Loc.Tr("Schaden", "Damage"), k.Damage * 100f, 0f, 100f, "%");
            // Damage is stored as 0–1 but edited as a percent: a slider value of 37.6 is stored as
            // 0.38.
            if (Mathf.Abs(dm - k.Damage * 100f) > .9f) { float v = Mathf.Round(dm) / 100f; GmSetKickRules(r => r.Damage = v); }
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Verletzung je Treffer (Anteil der Leiste). „Nur Stöße“ schaltet ihn ab.", "Injury per hit (share of the bar). “Shoves only” turns it off."));
            float rg = Slider(Loc.Tr("Reichweite", "Reach"), k.Range, .5f, 4f, "m");
            if (Mathf.Abs(rg - k.Range) > .04f) { float v = Mathf.Round(rg * 10f) / 10f; GmSetKickRules(r => r.Range = v); }
            float an = Slider(Loc.Tr("Winkel", "Angle"), k.Angle, 10f, 120f, "°");
            // The angle is stored in whole degrees between 10 and 120.
            if (Mathf.Abs(an - k.Angle) > .9f) { float v = Mathf.Round(an); GmSetKickRules(r => r.Angle = v); }
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Halber Öffnungswinkel um die Blickrichtung (das Spiel: 1 m, 45°).", "Half opening angle around the view (the game: 1 m, 45°)."));
            float cd = Slider(Loc.Tr("Abklingzeit", "Cooldown"), k.Cooldown, 0f, 5f, "s");
            if (Mathf.Abs(cd - k.Cooldown) > .04f) { float v = Mathf.Round(cd * 10f) / 10f; GmSetKickRules(r => r.Cooldown = v); }
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Mindestzeit zwischen zwei Tritten derselben Figur.", "Minimum time between two kicks of the same scout."));
            // Kick timing and kick stamina appear only in mutator mode; GmBallRules calls with
            // false.
            if (mutator)
            {
                float dl = Slider(Loc.Tr("Kick-Tempo", "Kick timing"), k.Delay, .05f, .6f, "s");
                if (Mathf.Abs(dl - k.Delay) > .005f) { float v = Mathf.Round(dl * 100f) / 100f; GmSetKickRules(r => r.Delay = v); }
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Zeit vom Klick bis zum Treffer. Das Spiel braucht 0,6 s – länger = leichter auszuweichen.", "Time from click to contact. The game takes 0.6 s – longer = easier to dodge."));
                float sq = Slider(Loc.Tr("Kick-Ausdauer", "Kick stamina"), k.Stamina * 100f, 0f, 100f, "%");
                if (Mathf.Abs(sq - k.Stamina * 100f) > .9f) { float v = Mathf.Round(sq) / 100f; GmSetKickRules(r => r.Stamina = v); }
            }
            bool sp = Toggle(Loc.Tr("Volle Ausdauer tritt stärker (wie im Spiel)", "Full stamina kicks harder (like the game)"), k.StaminaPower,
                Loc.Tr("Aus: jeder Tritt gleich stark. An: mit voller Leiste bis fast 3-fach.", "Off: every kick equally strong. On: up to almost 3× with a full bar."));
            if (sp != k.StaminaPower) GmSetKickRules(r => r.StaminaPower = sp);
            // The reset button appears only while KickRules is set, and it clears KickRules rather
            // than writing default values.
            if (g.KickRules != null && Button(Loc.Tr("Tritt-Werte zurücksetzen", "Reset kick values"), Btn.Normal, IconId.Undo, null, 28f))
                GmEdit(s => s.KickRules = null);
        }

        //! Der Ball obenauf.
        void GmBallRules(GameSpec g)
        {
            // b is a snapshot, so the conditional sections below use values from before this
            // pass's edits.
            var b = g.BallR;
            InCaption(Loc.Tr("Ball", "Ball"), Loc.Tr("Im offenen Editor liegt der Ball als Vorschau am Anstoß. Im Testlauf (P) ist er ein Übungsball – Tore zählen dort nicht.", "With the editor open the ball sits at the kick-off spot as a preview. In a test run (P) it's a practice ball – goals don't count there."));
            string model = b.ModelOrDefault;
            Grid(BallModelChoices, 3, ChoiceLabel,
                c => string.Equals(c.value, model, StringComparison.OrdinalIgnoreCase),
                c => GmEdit(s => { s.BallRules = s.BallR; s.BallRules.Model = c.value == "Basketball" ? null : c.value; }), equal: true);
            // A model that matches none of the choices, such as a block picked from the map, is
            // shown as a custom look.
            if (!BallModelChoices.Any(c => string.Equals(c.value, model, StringComparison.OrdinalIgnoreCase)))
                KeyValue(Loc.Tr("Eigenes Aussehen", "Custom look"), model);
            // The name is taken only when exactly one prop is selected and its index is within
            // Map.Props; a null entry leaves the name null.
            string selName = EditorSession.Selection.Count == 1 && EditorSession.Selection[0].Kind == ForgeTag.Kind.Prop
                && EditorSession.Map != null && EditorSession.Selection[0].Index < EditorSession.Map.Props.Count
                ? EditorSession.Map.Props[EditorSession.Selection[0].Index]?.Prefab : null;
            // The button is hidden for "npc:" prefabs and for the block that is already the ball
            // model.
            if (!string.IsNullOrEmpty(selName) && !selName.StartsWith("npc:", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(selName, model, StringComparison.OrdinalIgnoreCase) &&
                Button(Loc.Tr("Gewählten Baustein als Ball: " + selName, "Use selected block as ball: " + selName), Btn.Normal, IconId.Target, null, 28f))
            { string chosen = selName; GmEdit(s => { s.BallRules = s.BallR; s.BallRules.Model = chosen; }); }
            // Materials can be picked only for primitive models; choosing the empty entry stores
            // null.
            if (Primitives.IsPrimitive(model))
            {
                string cur = b.Material ?? "";
                Grid(AvailableMaterials(cur), 3, ChoiceLabel, c => c.val == cur,
                    c => GmEdit(s => { s.BallRules = s.BallR; s.BallRules.Material = string.IsNullOrEmpty(c.val) ? null : c.val; }), equal: true);
            }
            float sz = Slider(Loc.Tr("Größe", "Size"), b.Size, .4f, 4f, "m");
            // Size is stored in steps of 0.1 m, between 0.4 and 4.
            if (Mathf.Abs(sz - b.Size) > .05f) { float v = Mathf.Round(sz * 10f) / 10f; GmEdit(s => { s.BallRules = s.BallR; s.BallRules.Size = v; }); }
            float bo = Slider(Loc.Tr("Sprungkraft", "Bounciness"), b.Bounce, 0f, .95f, "");
            if (Mathf.Abs(bo - b.Bounce) > .02f) { float v = Mathf.Round(bo * 20f) / 20f; GmEdit(s => { s.BallRules = s.BallR; s.BallRules.Bounce = v; }); }

            InCaption(Loc.Tr("Schießen", "Kicking"), Loc.Tr("Der Kick des Spiels: rechte Maustaste mit leeren Händen. Die Figur tritt (alle sehen es), beim Fußkontakt fliegt der Ball in Blickrichtung – nach oben schauen ergibt einen Heber.", "The game's own kick: right mouse button with empty hands. The scout kicks (everyone sees it); on contact the ball flies where you look – look up for a lob."));
            bool shoot = Toggle(Loc.Tr("Kick des Spiels schießt (rechte Maustaste)", "Game kick shoots (right mouse)"), b.Shoot);
            if (shoot != b.Shoot) GmEdit(s => { s.BallRules = s.BallR; s.BallRules.Shoot = shoot; });
            float kx = Slider(Loc.Tr("Schussstärke", "Kick strength"), b.Kick, 2f, 30f, "m/s");
            // Kick strength is stored in whole m/s.
            if (Mathf.Abs(kx - b.Kick) > .25f) { float v = Mathf.Round(kx); GmEdit(s => { s.BallRules = s.BallR; s.BallRules.Kick = v; }); }
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Tempo des Balls bei mittlerer Ausdauer; volle Ausdauer ≈ 1,3 ×, fast leer ≈ 0,6 ×.", "Ball speed at medium stamina; full stamina ≈ 1.3 ×, nearly empty ≈ 0.6 ×."));
            // Timing, stamina and tackle settings apply only while shooting is on; they are hidden
            // otherwise.
            if (b.Shoot)
            {
                float kd = Slider(Loc.Tr("Kick-Tempo", "Kick timing"), b.KickDelay, .05f, .6f, "s");
                if (Mathf.Abs(kd - b.KickDelay) > .005f) { float v = Mathf.Round(kd * 100f) / 100f; GmEdit(s => { s.BallRules = s.BallR; s.BallRules.KickDelay = v; }); }
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Zeit vom Klick bis zum Treffer. Das Spiel braucht 0,6 s – kürzer = die Tritt-Animation läuft schneller (bis 4-fach) und man trifft auch einen rollenden Ball.", "Time from click to contact. The game takes 0.6 s – shorter = the kick animation runs faster (up to 4×), so you can hit a rolling ball."));
                float sq = Slider(Loc.Tr("Kick-Ausdauer", "Kick stamina"), b.Stamina * 100f, 0f, 100f, "%");
                // Stamina per kick is stored as 0–1 and edited as a percent.
                if (Mathf.Abs(sq - b.Stamina * 100f) > 1f) { float v = Mathf.Round(sq) / 100f; GmEdit(s => { s.BallRules = s.BallR; s.BallRules.Stamina = v; }); }
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Ausdauer je Kick. Das Spiel selbst nimmt die ganze Leiste (100 %).", "Stamina per kick. The game itself takes the whole bar (100 %)."));
                bool tk = Toggle(Loc.Tr("Kick wirft Gegner um (wie im Spiel)", "Kick knocks opponents over (like the game)"), b.Tackle,
                    Loc.Tr("Wer direkt vor dem Tretenden steht, fällt kurz um und fliegt ein Stück. Mitspieler nie.", "Whoever stands right in front of the kicker falls over briefly and flies a bit. Never teammates."));
                if (tk != b.Tackle) GmEdit(s => { s.BallRules = s.BallR; s.BallRules.Tackle = tk; });
                // The tackle uses the shared kick rules, drawn without the mutator-only sliders.
                if (b.Tackle) GmKickRules(g, false);
            }
            float dr = Slider(Loc.Tr("Dribbeln", "Dribbling"), b.Dribble, 0f, 3f, "×");
            // Dribbling is stored in steps of 0.1, from 0 to 3.
            if (Mathf.Abs(dr - b.Dribble) > .05f) { float v = Mathf.Round(dr * 10f) / 10f; GmEdit(s => { s.BallRules = s.BallR; s.BallRules.Dribble = v; }); }
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Wer in den Ball läuft, schiebt ihn mit Lauftempo + 1,5 m/s vor sich her (× dieser Wert). 0 = nur Abprallen (Blocken).", "Running into the ball pushes it along at running speed + 1.5 m/s (× this value). 0 = it only bounces off (blocking)."));
            bool rs = Toggle(Loc.Tr("Nach einem Tor alle zurück an den Spawn (Anstoß)", "After a goal everyone back to their spawn (kick-off)"), b.Reset);
            if (rs != b.Reset) GmEdit(s => { s.BallRules = s.BallR; s.BallRules.Reset = rs; });

            InCaption(Loc.Tr("Klänge", "Sounds"));
            // Each sound row receives the raw value for highlighting and the OrDefault value for
            // preview, so a default sound can be heard even when none is chosen.
            GmBallSound(Loc.Tr("Aufprall", "Bounce"), BallSoundChoices, b.Sound, v => GmEdit(s => { s.BallRules = s.BallR; s.BallRules.Sound = v; }), b.SoundOrDefault);
            GmBallSound(Loc.Tr("Tor", "Goal"), BallGoalSoundChoices, b.GoalSound, v => GmEdit(s => { s.BallRules = s.BallR; s.BallRules.GoalSound = v; }), b.GoalSoundOrDefault);
            GmBallSound(Loc.Tr("Anstoß", "Kick-off"), BallKickoffSoundChoices, b.KickoffSound, v => GmEdit(s => { s.BallRules = s.BallR; s.BallRules.KickoffSound = v; }), b.KickoffSoundOrDefault);
            Muted(Loc.Tr("Tor = Ball in der Tor-Zone des Gegners. Ball in einer Ausscheide-/Rücksetzzone oder unter der Fallgrenze = Aus → Anstoß.", "Goal = ball in the opponent's goal zone. Ball in an elimination/reset zone or below the fall limit = out → kick-off."));
        }

        /// <summary>
        /// Draws one labelled sound row: a play button at the right edge, then a three-column grid
        /// of choices.
        /// </summary>
        void GmBallSound(string label, (string, string, string)[] choices, string current, Action<string> set, string effective)
        {
            Rect r = Line(26f);
            Lbl(new Rect(r.x, r.y, LabelW - 6f, r.height), label, _status);
            // The preview button appears only when there is a sound to play.
            if (!string.IsNullOrEmpty(effective) &&
                ButtonAt(new Rect(r.xMax - 26f, r.y + 2f, 24f, r.height - 4f), "", _ghost, IconId.Play, Loc.Tr("Anhören", "Listen")))
                LorviNex.Build.Items.ItemSounds.Preview(effective, RuntimeGenerator.ActiveMapDir, 1f);
            // The highlighted choice is the one whose first item equals current; clicking a choice
            // passes that first item to set.
            Grid(choices, 3, ChoiceLabel, c => c.Item1 == current, c => set(c.Item1), equal: true);
        }
    }
}
