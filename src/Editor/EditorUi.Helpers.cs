using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor
{
    /// <summary>Kleine geteilte Helfer der Stücke: Zähler, Himmel, Bewegung, Treffer, Nebel,
    /// Spielmodus-Regeln, Verbünde und Bedingungen.</summary>
    internal sealed partial class EditorUi : MonoBehaviour
    {
        // ---------- Meldungen ----------

        /// <summary>A short confirmation in the status toast.</summary>
        private static void Flash(string text) => EditorSession.Say(text, 2.5f, true);

        // ---------- Zähler ----------

        /// <summary>Changes the map's counter list after the GUI pass (the rows above still iterate it).</summary>
        private void Alter(Action<List<CounterSpec>> change) => Later(() =>
        {
            var map = EditorSession.Map;
            if (map == null) return;
            map.Counters ??= new List<CounterSpec>();
            change(map.Counters);
            Change(false, false, false);
        });

        // ---------- Himmel ----------

        /// <summary>A sky edit: the change (if any) is made, the sky follows it live and the map is changed.</summary>
        private void Dirty(Func<PeakMap> mapOf, Action change = null)
        {
            if (mapOf() == null) return;
            change?.Invoke();
            ForgeSky.Ensure();
            Change(false, false, false);
        }

        // ---------- Materialnamen ----------

        /// <summary>Material names are the same ignoring case; null counts as empty.</summary>
        private static bool Same(string a, string b) => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);

        // ---------- Bewegung ----------

        private static readonly (string Label, float[] Axis)[] AxisChoices =
        {
            ("X", new[] { 1f, 0f, 0f }), ("Y", new[] { 0f, 1f, 0f }), ("Z", new[] { 0f, 0f, 1f }),
        };

        /// <summary>The axis of a rotation or swing as X / Y / Z chips; unset is the part's default and no chip is lit.</summary>
        private void AxisRow(float[] axis, Action<float[]> set)
        {
            Grid(AxisChoices, 3, c => c.Label,
                c => axis != null && axis.Length >= 3 && Mathf.Approximately(axis[0], c.Axis[0])
                     && Mathf.Approximately(axis[1], c.Axis[1]) && Mathf.Approximately(axis[2], c.Axis[2]),
                c => set((float[])c.Axis.Clone()), true);
        }

        /// <summary>The moving path: how it runs, its timing and its points (offsets from the start).</summary>
        private void DrawPath(PathSpec path, string id)
        {
            // The point setters write into the path drawn this frame.
            _pathNow = path;
            Heading(Loc.Tr("Weg", "Path"), GuiText.Int(path.Points.Count + 1) + Loc.Tr(" Punkte", " points"));
            Grid(PathModes, 3,
                m => m == "loop" ? Loc.Tr("Rundweg", "Loop") : m == "once" ? Loc.Tr("Einmal", "Once") : Loc.Tr("Hin und her", "Back and forth"),
                m => string.Equals(path.Mode, m, StringComparison.OrdinalIgnoreCase),
                m => { path.Mode = m; Change(false, false, true); }, true);
            bool eased = !string.Equals(path.Ease, "linear", StringComparison.OrdinalIgnoreCase);
            bool ease = Toggle(Loc.Tr("Weich anfahren und bremsen", "Ease in and out"), eased);
            if (ease != eased) { path.Ease = ease ? "smooth" : "linear"; Change(false, false, true); }
            float duration = Slider(Loc.Tr("Dauer je Strecke", "Time per leg"), path.Duration, 0.2f, 60f, "s");
            if (Mathf.Abs(duration - path.Duration) > 0.04f) { path.Duration = Mathf.Round(duration * 10f) / 10f; Change(false, false, true); }
            float wait = Slider(Loc.Tr("Warten an den Punkten", "Wait at the points"), path.Wait, 0f, 30f, "s");
            if (Mathf.Abs(wait - path.Wait) > 0.04f) { path.Wait = Mathf.Round(wait * 10f) / 10f; Change(false, false, true); }
            float roll = Slider(Loc.Tr("Drehen unterwegs", "Turn on the way"), path.Roll, -360f, 360f, "°");
            if (!Mathf.Approximately(roll, path.Roll)) { path.Roll = Mathf.Round(roll); Change(false, false, true); }
            for (int i = 0; i < path.Points.Count; i++)
            {
                Vector3Row(Loc.Tr("Punkt " + (i + 2), "Point " + (i + 2)), path.Points[i], Cat(id, "pt" + i), PathPointSetter(i));
            }
            var row = Line(26f);
            float half = (row.width - 4f) * 0.5f;
            if (ButtonAt(new Rect(row.x, row.y, half, row.height), Loc.Tr("Punkt dazu", "Add point"), _button, IconId.Plus))
            {
                // A new point continues the last leg, or starts 5 m ahead.
                var last = path.Points.Count > 0 ? path.Points[path.Points.Count - 1] : new[] { 0f, 0f, 0f };
                var prev = path.Points.Count > 1 ? path.Points[path.Points.Count - 2] : new[] { 0f, 0f, 0f };
                var next = path.Points.Count > 0
                    ? new[] { last[0] * 2f - prev[0], last[1] * 2f - prev[1], last[2] * 2f - prev[2] }
                    : new[] { 0f, 0f, 5f };
                Later(() => { path.Points.Add(next); Change(false, false, true); });
            }
            if (path.Points.Count > 1 && ButtonAt(new Rect(row.x + half + 4f, row.y, half, row.height), Loc.Tr("Letzten entfernen", "Remove last"), _button, IconId.Trash))
                Later(() => { path.Points.RemoveAt(path.Points.Count - 1); Change(false, false, true); });
        }

        /// <summary>When the motion starts: with the round, with the course clock, or once a flag is set.</summary>
        private void DrawClock(MotionSpec m, string id)
        {
            string kind = string.IsNullOrEmpty(m.Clock) ? "" : string.Equals(m.Clock, "course", StringComparison.OrdinalIgnoreCase) ? "course" : "flag";
            InCaption(Loc.Tr("Startet mit", "Starts with"));
            Grid(new[] { "", "course", "flag" }, 3,
                k => k == "" ? Loc.Tr("Rundenstart", "Round start") : k == "course" ? Loc.Tr("Parcours-Start", "Course start") : Loc.Tr("Merker", "Flag"),
                k => k == kind,
                k => Later(() => { m.Clock = k == "" ? null : k == "course" ? "course" : "flag:"; Change(false, false, true); }), true);
            if (kind != "flag") return;
            var flag = m.Clock.StartsWith("flag:", StringComparison.Ordinal) ? m.Clock.Substring(5) : m.Clock;
            DlgFlagField(flag, Cat(id, "clockflag"), v => { m.Clock = "flag:" + v; Change(false, false, true); }, "");
        }

        // ---------- Treffer ----------

        /// <summary>Whether a moving or thrown thing hits players, and how hard.</summary>
        private void DrawHit(HitSpec hit, Action<HitSpec> set)
        {
            bool on = hit != null;
            bool want = Toggle(Loc.Tr("Trifft Spieler", "Hits players"), on,
                Loc.Tr("Wer getroffen wird, fliegt weg, fällt um und nimmt Schaden.", "Whoever is hit flies away, falls over and takes damage."));
            if (want != on)
            {
                set(want ? new HitSpec { Knockback = 10f, Fall = 1f } : null);
                Change(false, false, true);
                return;
            }
            if (hit != null) { BeginIndent(18); DrawHitBody(hit); EndIndent(); }
        }

        private static readonly string[] HitKinds = { null, "poison", "hot", "cold", "curse", "drowsy" };

        /// <summary>The values of one hit: push, knockdown, damage and the status it goes to.</summary>
        private void DrawHitBody(HitSpec h)
        {
            float kb = Slider(Loc.Tr("Rückstoß", "Knockback"), h.Knockback, 0f, 60f, "m/s");
            if (Mathf.Abs(kb - h.Knockback) > .1f) { h.Knockback = Mathf.Round(kb * 2f) / 2f; Change(false, false, true); }
            float fl = Slider(Loc.Tr("Umfallen", "Knockdown"), h.Fall, 0f, 4f, "s");
            if (Mathf.Abs(fl - h.Fall) > .04f) { h.Fall = Mathf.Round(fl * 10f) / 10f; Change(false, false, true); }
            // Stored as a share of the bar, edited in percent.
            float dm = Slider(Loc.Tr("Schaden", "Damage"), h.EffectiveDamage * 100f, 0f, 100f, "%");
            if (Mathf.Abs(dm - h.EffectiveDamage * 100f) > .9f) { h.Damage = Mathf.Round(dm) / 100f; Change(false, false, true); }
            if (h.Damage > 0f)
                Grid(HitKinds, 3,
                    k => k == null ? Loc.Tr("Verletzung", "Injury") : k == "poison" ? Loc.Tr("Gift", "Poison") : k == "hot" ? Loc.Tr("Hitze", "Heat")
                       : k == "cold" ? Loc.Tr("Kälte", "Cold") : k == "curse" ? Loc.Tr("Fluch", "Curse") : Loc.Tr("Müdigkeit", "Drowsiness"),
                    k => string.Equals(h.Kind, k, StringComparison.OrdinalIgnoreCase),
                    k => { h.Kind = k; Change(false, false, true); }, true);
        }

        // ---------- Nebel eines Segments ----------

        /// <summary>The fog sphere of a segment: on or off, size and how it moves along.</summary>
        private void DrawFogSettings(int slot, bool open)
        {
            var map = EditorSession.Map;
            if (map == null || slot < 0) return;
            var live = SegmentPlacer.FogState(slot);
            if (live == null) return;
            string name = SegmentPlacer.Name(slot);
            FogSpec fog = map.Base.Fog != null && map.Base.Fog.TryGetValue(name, out var f) ? f : null;
            bool on = fog?.Enabled ?? live.Value.on;
            if (!BeginSection("fog." + slot, Loc.Tr("Nebel", "Fog"), on ? UiNum(fog?.Size ?? live.Value.size, "0") + " m" : Loc.Tr("aus", "off"), open, IconId.Cloud)) return;
            // The entry is made on the first edit, so an untouched segment keeps the game's fog.
            FogSpec Edit()
            {
                map.Base.Fog ??= new();
                if (!map.Base.Fog.TryGetValue(name, out var e) || e == null) e = map.Base.Fog[name] = new FogSpec();
                return e;
            }
            void Apply() { SegmentPlacer.ApplyFogSettings(map); Change(false, false, false); }
            bool want = Toggle(Loc.Tr("Nebel an", "Fog on"), on, Loc.Tr("Die Nebelkugel, die den spielbaren Bereich begrenzt.", "The fog sphere that bounds the playable area."));
            if (want != on) { Edit().Enabled = want; Apply(); }
            if (on)
            {
                float size0 = fog?.Size ?? live.Value.size;
                float size = Slider(Loc.Tr("Größe", "Size"), size0, 50f, 3000f, "m");
                if (Mathf.Abs(size - size0) > 0.9f) { Edit().Size = Mathf.Round(size); Apply(); }
                float h0 = fog?.MoveOnHeight ?? live.Value.height;
                float h = Slider(Loc.Tr("Wandert mit der Höhe", "Moves with height"), h0, 0f, 2f, "×");
                if (Mathf.Abs(h - h0) > 0.005f) { Edit().MoveOnHeight = Mathf.Round(h * 100f) / 100f; Apply(); }
                float f0 = fog?.MoveOnForward ?? live.Value.forward;
                float fw = Slider(Loc.Tr("Wandert nach vorn", "Moves forward"), f0, 0f, 2f, "×");
                if (Mathf.Abs(fw - f0) > 0.005f) { Edit().MoveOnForward = Mathf.Round(fw * 100f) / 100f; Apply(); }
            }
            if (fog != null && Button(Loc.Tr("Nebel wie im Spiel", "Fog as in the game"), false, IconId.Undo, null, 26f))
                Later(() => { map.Base.Fog.Remove(name); Apply(); });
            EndSection();
        }

        // ---------- drei Zahlenfelder in einem Rechteck ----------

        /// <summary>Three number fields side by side in <paramref name="r"/>, each with its letter (drag it to scrub) and tip.</summary>
        private void InVec3At(Rect r, float[] values, string id, Action<float[]> apply, string[] tags, string[] tips)
        {
            const float gap = 4f;
            float each = (r.width - gap * 2f) / 3f;
            var ids = AxisIds(id);
            var result = new float[3];
            bool moved = false;
            for (int i = 0; i < 3; i++)
            {
                float value = values != null && values.Length > i ? values[i] : 0f;
                result[i] = value;
                var cell = new Rect(r.x + i * (each + gap), r.y, each, r.height);
                var tag = new Rect(cell.x, cell.y, OlIndent, cell.height);
                if (tips != null && i < tips.Length) Tip(cell, tips[i]);
                if (Scrub(tag, value, ids[i], out float drag)) { result[i] = drag; moved = true; }
                float typed = NumberBox(new Rect(cell.x + OlIndent, cell.y, cell.width - OlIndent, cell.height), value, ids[i], out bool edited, null, _fieldCenter);
                if (edited) { result[i] = typed; moved = true; }
                if (IsRepaint && tags != null && i < tags.Length) Lbl(tag, tags[i], _status);
            }
            if (moved) apply(result);
        }

        // ---------- Spielmodus ----------

        /// <summary>Edits the kick rules of the game spec, made from the defaults on first use.</summary>
        private void GmSetKickRules(Action<KickRules> edit) => GmEdit(s => { s.KickRules = s.KickR; edit(s.KickRules); });

        /// <summary>One money amount: a slider from 0 to <paramref name="max"/> in steps of <paramref name="step"/>.</summary>
        private void GmMoneyNum(string de, string en, int value, int max, int step, Action<MoneyRules, int> set,
            string tipDe = null, string tipEn = null)
        {
            float got = Slider(Loc.Tr(de, en), value, 0f, max, "$");
            int v = Mathf.RoundToInt(got / step) * step;
            if (v != value) GmEdit(s => { if (s.MoneyRules != null) set(s.MoneyRules, v); });
            if (tipDe != null) Tip(GUILayoutUtility.GetLastRect(), Loc.Tr(tipDe, tipEn ?? tipDe));
        }

        // ---------- Verbund ----------

        /// <summary>The selected group's unit, or null.</summary>
        private static string SelectedUnit()
            => EditorSession.Selection.Count > 0 ? EditorSession.UnitOf(EditorSession.Selection[0]) : null;

        /// <summary>Edits the selected group's own entry (chance, variant, weight), made on first use.</summary>
        private void Ink(Action<UnitSpec> edit) => Later(() =>
        {
            var map = EditorSession.Map;
            string unit = SelectedUnit();
            if (map == null || string.IsNullOrEmpty(unit)) return;
            map.Units ??= new Dictionary<string, UnitSpec>();
            if (!map.Units.TryGetValue(unit, out var spec) || spec == null) spec = map.Units[unit] = new UnitSpec();
            edit(spec);
            Change(false, false, true);
        });

        /// <summary>Turns the selected group about its pivot.</summary>
        private void Turn(float degrees)
        {
            string unit = SelectedUnit();
            if (string.IsNullOrEmpty(unit)) return;
            Later(() => EditorSession.RotateUnit(unit, degrees));
        }

        /// <summary>Applies one edit to every tile of the selected honeycomb floor.</summary>
        private void SetShaky(Action<PropSpec> edit)
        {
            var map = EditorSession.Map;
            string unit = SelectedUnit();
            if (map == null || string.IsNullOrEmpty(unit)) return;
            foreach (int i in EditorSession.HexMembers(unit)) edit(map.Props[i]);
        }

        // ---------- Interaktion ----------

        /// <summary>A ready interaction of the given kind: count, item, flag, buy or chest.</summary>
        private static InteractSpec InteractPreset(string kind)
        {
            string item = ItemCatalog.All.Count > 0 ? ItemCatalog.All[0].Prefab : "Rope";
            switch (kind)
            {
                case "count":
                    return new InteractSpec { Text = "Benutzen", TextEn = "Use", Once = true, Actions = new List<string> { "add:zaehler" } };
                case "item":
                    return new InteractSpec
                    {
                        Text = "Benutzen", TextEn = "Use", If = "item:" + item, ShowLocked = true,
                        Deny = "Dafür fehlt etwas.", DenyEn = "Something is missing.",
                        Actions = new List<string> { "take:" + item, "flag:benutzt" },
                    };
                case "buy":
                    return new InteractSpec { Text = "Kaufen", TextEn = "Buy", Price = 100, Actions = new List<string> { "give:" + item } };
                case "chest":
                    return new InteractSpec { Text = "Öffnen", TextEn = "Open", Once = true, Actions = new List<string> { "loot" } };
                default:
                    return new InteractSpec { Text = "Umlegen", TextEn = "Flip", Actions = new List<string> { "flag:schalter" } };
            }
        }

        // ---------- Bedingungen ----------

        /// <summary>The condition with "flag:name" added, or taken out (with or without !) when it is there.</summary>
        private static string WhenSetFlag(string when, string flag)
            => WhenToggle(when, t => string.Equals(t.TrimStart('!').Trim(), "flag:" + flag, StringComparison.OrdinalIgnoreCase), "flag:" + flag);

        /// <summary>The condition with "count:name&gt;=1" added, or its count term taken out when it is there.</summary>
        private static string WhenSetCounter(string when, string counter)
            => WhenToggle(when, t =>
            {
                string s = t.TrimStart('!').Trim();
                return s.StartsWith("count:" + counter, StringComparison.OrdinalIgnoreCase)
                       && s.Length > ("count:" + counter).Length && "<>=!".IndexOf(s[("count:" + counter).Length]) >= 0;
            }, "count:" + counter + ">=1");

        private static string WhenToggle(string when, Func<string, bool> match, string add)
        {
            var terms = (when ?? "").Split('&').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            int at = terms.FindIndex(t => match(t));
            if (at >= 0) terms.RemoveAt(at);
            else terms.Add(add);
            return terms.Count == 0 ? null : string.Join(" & ", terms);
        }

        // ---------- Welt-Tafel ----------

        /// <summary>A small icon button with a tip; flipH mirrors the icon (the other turning direction).</summary>
        private bool WoIconButton(Rect r, IconId icon, string tip, string label = null, Color? tint = null, bool flipH = false, GUIStyle style = null)
        {
            Tip(r, tip);
            bool clicked = GUI.Button(r, GUIContent.none, style ?? _chip);
            if (!IsRepaint) return clicked;
            float side = Mathf.Min(16f, r.height - 4f);
            var ir = new Rect(r.x + (r.width - side) * 0.5f, r.y + (r.height - side) * 0.5f, side, side);
            if (label != null)
            {
                ir.x = r.x + 4f;
                Lbl(new Rect(ir.xMax + 4f, r.y, r.width - side - 8f, r.height), label, _status);
            }
            var m = GUI.matrix;
            if (flipH) GUIUtility.ScaleAroundPivot(new Vector2(-1f, 1f), ir.center);
            Icon(ir, icon, tint ?? (Hover(r) ? Pal.Text : Pal.Muted));
            GUI.matrix = m;
            return clicked;
        }
    }
}
