/*
 * Inspector sections for liquid and flow hazards, fog colors and the map's native island objects,
 * plus small label helpers for the rest of the inspector. Each drawing method reads a spec value
 * and falls back to a default when the value is unset. It shows a slider, toggle or grid for it
 * and writes back only when the shown value differs. On write-back it rounds to a fixed step and
 * calls Change to mark the edit. A few static fields cache data across frames: the bark choice
 * list keyed by language version, and the surface chooser's current value and callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Npc;

namespace LorviNex.Editor
{
    sealed partial class EditorUi : MonoBehaviour
    {
        /// <summary>
        /// Draws the controls for a liquid hazard shaped as a sphere. h.Size stores the diameter on
        /// all three axes, while the slider edits the radius that the caller passes in.
        /// </summary>
        void DrawLiquidSphere(HazardSpec h, LiquidSpec l, bool lava, float radius)
        {
            float r = Slider(Loc.Tr("Radius", "Radius"), radius, 2f, 2000f, "m");
            if (!Mathf.Approximately(r, radius))
            {
                // The radius becomes a diameter and is rounded to half-metre steps. For example, r
                // = 10.3 gives 41.2, which rounds to 41, times 0.5 is 20.5 m. The radius therefore
                // moves in 0.25 m steps.
                float v = Mathf.Round(r * 2f * 2f) * 0.5f;
                h.Size = new[] { v, v, v };
                Change(objects: true, geometry: false, refresh: true);
            }
            if (Button(Loc.Tr("Auf Planeten-Mitte setzen", "Snap to planet center"), Btn.Normal, IconId.Sparkle,
                Loc.Tr("Setzt die Kugel auf die Mitte des nächsten Schwerkraftfelds; der Radius reicht bis zur bisherigen Oberfläche.",
                       "Moves the sphere to the center of the nearest gravity field; the radius reaches the previous surface.")))
            {
                // The snap is passed to Later rather than applied inside the button branch, so the
                // hazard's position, size and sphere flag are rewritten in that deferred action.
                Later(() =>
                {
                    Vector3 p = TerrainBuilder.Vec(h.Pos);
                    // The current half size is taken from Size[0], or from 40 when Size is
                    // missing. It never drops below 0.5, so the surface point cannot collapse onto
                    // the position.
                    float half = Mathf.Max(0.5f, (h.Size != null && h.Size.Length > 0 ? h.Size[0] : 40f) * 0.5f);
                    // The "previous surface" is the top of the sphere when l.Sphere is already
                    // true. Otherwise it is half the box height above the position, using Size[1]
                    // with 12 as the fallback.
                    Vector3 surf = (l.Sphere ?? false)
                        ? p + Vector3.up * half
                        : p + Vector3.up * ((h.Size != null && h.Size.Length > 1 ? h.Size[1] : 12f) * 0.5f);
                    // When no planet is found, nothing is changed and only a notice is shown.
                    if (!NearestPlanetCenter(p, out Vector3 center))
                    {
                        EditorSession.Say(Loc.Tr("Kein Schwerkraftfeld (Planet) auf der Karte.",
                                                 "No gravity field (planet) on the map."), 4f, true);
                        return;
                    }
                    // The distance from the planet center to the old surface becomes the new
                    // radius, clamped to the same 2 to 2000 m range as the slider.
                    float radius = Mathf.Clamp(Vector3.Distance(center, surf), 2f, 2000f);
                    h.Pos = new[] { center.x, center.y, center.z };
                    // The same half-metre diameter rounding as the slider, so both paths store
                    // sizes on one grid.
                    float v = Mathf.Round(radius * 2f * 2f) * 0.5f;
                    h.Size = new[] { v, v, v };
                    l.Sphere = true;
                    Change(objects: true, geometry: false, refresh: true);
                    EditorSession.Say(Loc.Tr($"Auf die Planeten-Mitte gesetzt – Radius {v * 0.5f:0.#} m.",
                                             $"Snapped to the planet center – radius {v * 0.5f:0.#} m."), 4f, true);
                });
            }
            Muted(lava
                ? Loc.Tr("Lavameer rund um die Mitte (Lage der Gefahr): Wer die Oberfläche berührt, wird nach außen geschleudert und verbrennt; darüber wird es heiß.",
                         "Lava sea all around the center (the hazard's position): touching the surface throws you outward and burns; above it gets hot.")
                : Loc.Tr("Ozean rund um die Mitte (Lage der Gefahr): Man schwimmt entlang des Radius, Leertaste nach außen, Strg zur Mitte; unter der Oberfläche sinkt die Luft. Ein steigender Pegel lässt den Radius wachsen.",
                         "Ocean all around the center (the hazard's position): you swim along the radius, Space outward, Ctrl toward the center; below the surface your air runs out. A moving level grows the radius."));
            // An outline of at least six numbers is treated as present. It is ignored for spheres,
            // so the hint only tells the user.
            if (h.Outline != null && h.Outline.Length >= 6)
            {
                Hint(Loc.Tr("Der Grundriss gilt bei der Kugel nicht.",
                            "The outline doesn't apply to the sphere."));
            }
        }

        /// <summary>
        /// The center of the map's gravity planet closest to <paramref name="p"/>.
        /// </summary>
        static bool NearestPlanetCenter(Vector3 p, out Vector3 center)
        {
            // The zone that ForgeEffectZone.PlanetCenter finds for p wins outright. The scan below
            // runs only when that lookup fails.
            if (ForgeEffectZone.PlanetCenter(p, out center)) return true;
            float best = float.MaxValue;
            bool any = false;
            // The fallback picks the nearest center among all "planet" effects of all planet zones
            // by squared distance. Null zones and null effects are skipped.
            foreach (ForgeEffectZone z in ForgeEffectZone.Planets)
            {
                if (z == null || z.Effects == null) continue;
                foreach (EffectSpec e in z.Effects)
                {
                    if (e == null || e.Kind != "planet") continue;
                    // Planet effects with a direction of three or more numbers are skipped, so
                    // only effects without such a direction count as centers.
                    if (e.Dir != null && e.Dir.Length >= 3) continue;
                    Vector3 g = ForgeEffectZone.GravityCenter(z, e);
                    float d = (g - p).sqrMagnitude;
                    if (d < best) { best = d; center = g; any = true; }
                }
            }
            // The result is false when no eligible effect exists. In that case center keeps
            // whatever the first lookup wrote.
            return any;
        }

        /// <summary>How fast the liquid cools the body (heat per second).</summary>
        void DrawCool(LiquidSpec l)
        {
            // When Cool is unset, the slider shows the 0.12 default, and the comparison below uses
            // the same default. Merely viewing the section therefore never writes a value.
            float v = Slider(Loc.Tr("Kühlt (Hitze/s)", "Cools (heat/s)"),
                             l.Cool ?? 0.12f, 0f, 0.5f, "");
            if (!Mathf.Approximately(v, l.Cool ?? 0.12f))
            {
                // Stored in hundredths, so for example 0.237 becomes 0.24.
                l.Cool = Mathf.Round(v * 100f) / 100f;
                Change(objects: true, geometry: false, refresh: true);
            }
            // The estimate is 1 / cool seconds, so the default 0.12 reads as about 8 s. The 0.01
            // floor keeps the division finite.
            Muted(l.Cool.GetValueOrDefault(0.12f) <= 0f
                ? Loc.Tr("0 = kühlt nicht.", "0 = doesn't cool.")
                : Loc.Tr($"Hitze-Leiste im Wasser in etwa {1f / Mathf.Max(0.01f, l.Cool.GetValueOrDefault(0.12f)):0} s leer.",
                         $"Heat bar empty in about {1f / Mathf.Max(0.01f, l.Cool.GetValueOrDefault(0.12f)):0} s in the water."));
        }

        /// <summary>
        /// The flow's editing section (water and lava alike): what it is, its shape, the front's
        /// speed, water's current, lava's heat/damage, a sensible end for it, and when it begins.
        /// </summary>
        void DrawFlow(HazardSpec h)
        {
            // Water streams and lava flows share this section. The type string "lavaflow" selects
            // the lava wording, icons, defaults and the heat and damage controls.
            bool lava = h.Type == "lavaflow";
            // Missing Flow and Liquid specs are created and attached to the hazard here. Every
            // later write therefore lands on the hazard.
            FlowSpec f = h.Flow ?? (h.Flow = new FlowSpec());
            LiquidSpec l = h.Liquid ?? (h.Liquid = new LiquidSpec());
            ForgeFlow run = null;                                    // this hazard's course, if on the map
            // The running course is found by reference identity with this spec. When the hazard
            // has no course on the map, run stays null and the length label and end callout are
            // left out.
            foreach (ForgeFlow x in ForgeFlow.All)
                if (x != null && ReferenceEquals(x.Spec, h)) { run = x; break; }
            string count = run != null ? $"{run.Total:0} m" : "";
            if (!BeginSection("hazard.flow",
                              lava ? Loc.Tr("Lavastrom", "Lava flow") : Loc.Tr("Wasserlauf", "Stream"),
                              count, true, lava ? IconId.Fire : IconId.Droplet))
                return;

            Muted(lava
                ? Loc.Tr("Die Position ist die Quelle. Die Lava sucht sich von dort den steilsten Weg bergab – über Klippen als Lavafall – und endet in einer Mulde (dort ein Lavasee) oder in Wasser/Lava. Verschieben zeigt sofort den neuen Lauf.",
                         "The position is the source. The lava finds the steepest way downhill from there – over cliffs as a lava fall – and ends in a hollow (a lava lake there) or in water/lava. Moving it shows the new course right away.")
                : Loc.Tr("Die Position ist die Quelle. Das Wasser sucht sich von dort den steilsten Weg bergab – über Klippen als Wasserfall – und endet in einer Mulde (dort ein Tümpel zum Schwimmen) oder in einem See. Verschieben zeigt sofort den neuen Lauf.",
                         "The position is the source. The water finds the steepest way downhill from there – over cliffs as a waterfall – and ends in a hollow (a pond to swim in) or in a lake. Moving it shows the new course right away."));
            if (run != null)
            {
                // Known end reasons, which are German keys, are translated. Any other reason is
                // shown as it stands.
                string end = run.EndReason == "Mulde" ? Loc.Tr("in einer Mulde", "in a hollow")
                    : run.EndReason == "See" ? Loc.Tr("in einem See", "in a lake")
                    : run.EndReason == "Lavasee" ? Loc.Tr("in einem Lavasee", "in a lava lake")
                    : run.EndReason == "Höchstlänge" ? Loc.Tr("an der Höchstlänge", "at the maximum length")
                    : run.EndReason == "Abgrund oder Wand" ? Loc.Tr("an einem Abgrund oder einer Wand", "at a drop-off or wall")
                    : run.EndReason;
                Callout(Loc.Tr($"Fließt {run.Total:0} m und endet {end}.",
                               $"Flows {run.Total:0} m and ends {end}."), CalloutKind.Info);
            }
            // The width falls back first to a positive Size[0] and then to 3 m.
            float width = f.Width ?? (h.Size != null && h.Size.Length > 0 && h.Size[0] > 0f ? h.Size[0] : 3f);
            float wd = Slider(Loc.Tr("Breite", "Width"), width, 0.5f, 30f, "m");
            if (!Mathf.Approximately(wd, width))
            {
                f.Width = Mathf.Round(wd * 2f) * 0.5f;
                // Size is rewritten to mirror the width on X and Z and keeps the current Y value,
                // which falls back to 3. Size[0] therefore stays in step with Flow.Width.
                h.Size = new[] { f.Width.Value, InAt(h.Size, 1, 3f), f.Width.Value };
                Change(objects: false, geometry: false, refresh: true);   // follows the course at once
            }
            // The unset thickness scales with the width: 0.25 of it for lava and 0.2 for water. A
            // 3 m water stream therefore defaults to 0.6 m.
            float depth = f.Depth ?? (width * (lava ? 0.25f : 0.2f));
            float dp = Slider(Loc.Tr("Dicke", "Thickness"), depth, 0.1f, 6f, "m");
            if (!Mathf.Approximately(dp, depth))
            {
                f.Depth = Mathf.Round(dp * 10f) / 10f;
                Change(objects: false, geometry: false, refresh: true);
            }
            float length = Slider(Loc.Tr("Höchstens", "At most"),
                                  f.Length ?? 300f, 10f, 1500f, "m");
            if (!Mathf.Approximately(length, f.Length ?? 300f))
            {
                // The maximum length is stored in whole tens of metres, so for example 347 becomes
                // 350.
                f.Length = Mathf.Round(length / 10f) * 10f;
                Change(objects: false, geometry: false, refresh: true);
            }
            // The front speed defaults to 2 m/s for lava and 6 m/s for water. Writes are rounded
            // to 0.5 m/s, and unlike the shape sliders they call Change with refresh set to false.
            float speed = Slider(Loc.Tr("Tempo der Front", "Front speed"),
                                 f.Speed ?? (lava ? 2f : 6f),
                                 0f, 30f, "m/s");
            if (!Mathf.Approximately(speed, f.Speed ?? (lava ? 2f : 6f)))
            {
                f.Speed = Mathf.Round(speed * 2f) * 0.5f;
                Change(objects: false, geometry: false, refresh: false);
            }
            // GetValueOrDefault(1f) counts an unset speed as moving. Only an explicit 0 shows the
            // "fully there" note.
            Muted(f.Speed.GetValueOrDefault(1f) <= 0f
                ? Loc.Tr("0 = von Anfang an ganz da.", "0 = fully there from the start.")
                : Loc.Tr("Im Spiel schiebt sich die Front von der Quelle hinab (bei allen gleich). Im Editor siehst du den ganzen Lauf.",
                         "In game the front pushes down from the source (same for everyone). In the editor you see the whole course."));
            if (!lava)
            {
                // The water current defaults to 5 m/s and is capped by HpCapH. Lava has no current
                // and instead gets heat and damage.
                float push = Slider(Loc.Tr("Strömung", "Current"),
                                    f.Push ?? 5f, 0f, HpCapH, "m/s");
                if (!Mathf.Approximately(push, f.Push ?? 5f))
                {
                    f.Push = Mathf.Round(push * 2f) * 0.5f;
                    Change(objects: false, geometry: false, refresh: false);
                }
                Muted(Loc.Tr("Reißt Spieler mit (an Fällen stärker); im Strom kein Fallschaden.",
                             "Carries players along (stronger at falls); no fall damage in the stream."));
                DrawCool(l);
            }
            else
            {
                float heat = Slider(Loc.Tr("Hitze daneben (je s)", "Heat nearby (per s)"),
                                    l.Heat ?? 0.06f, 0f, 0.5f, "");
                if (!Mathf.Approximately(heat, l.Heat ?? 0.06f))
                {
                    l.Heat = Mathf.Round(heat * 100f) / 100f;
                    Change(objects: false, geometry: false, refresh: false);
                }
                float lth = Slider(Loc.Tr("Schaden bei Berührung", "Damage on contact"),
                                   l.Damage ?? 0.25f, 0f, 1f, "");
                if (!Mathf.Approximately(lth, l.Damage ?? 0.25f))
                {
                    l.Damage = Mathf.Round(lth * 100f) / 100f;
                    Change(objects: false, geometry: false, refresh: false);
                }
            }

            // An unset Pool reads as true.
            bool pool = f.Pool ?? true;
            bool pl = Toggle(lava ? Loc.Tr("Lavasee am Ende", "Lava lake at the end")
                                  : Loc.Tr("Tümpel am Ende", "Pond at the end"),
                             pool, Loc.Tr("Endet der Lauf in einer Mulde, sammelt er sich dort, sobald die Front ankommt.",
                                          "If the course ends in a hollow, it pools there once the front arrives."));
            if (pl != pool)
            {
                // Turning the pool on stores null rather than true, so the spec only carries the
                // value when it differs from the default read above.
                f.Pool = pl ? null : (bool?)false;
                Change(objects: false, geometry: false, refresh: true);
            }
            // When the flow begins: round start, course start or a flag.
            InCaption(lava ? Loc.Tr("Beginnt zu fließen", "Starts flowing")
                           : Loc.Tr("Beginnt zu fließen", "Starts flowing"));
            // Clock is encoded as null or empty for round start, "course" for course start, and
            // any other string for a flag. This maps any non-empty value other than "course" to
            // the flag button.
            string clockKind = string.IsNullOrEmpty(f.Clock) ? "" : (f.Clock == "course" ? "course" : "flag");
            // A click on a grid button stores null, "course" or a bare "flag:" through Later. A
            // new flag choice therefore starts with an empty name until the field below fills it
            // in.
            Grid(new[] { "", "course", "flag" }, 3,
                k => k == "" ? Loc.Tr("Rundenstart", "Round start") : k == "course" ? Loc.Tr("Parcours-Start", "Course start") : Loc.Tr("Merker", "Flag"),
                k => k == clockKind,
                k => Later(() => { f.Clock = k == "" ? null : (k == "course" ? "course" : "flag:"); Change(objects: false, geometry: false, refresh: false); }));
            if (clockKind == "flag")
            {
                // The flag name is the text after the "flag:" prefix. A value without the prefix
                // is used whole.
                string name = f.Clock.StartsWith("flag:", StringComparison.Ordinal) ? f.Clock.Substring(5) : f.Clock;
                DlgFlagField(name, "flowflag", v => { f.Clock = "flag:" + v; Change(objects: false, geometry: false, refresh: false); });
                Muted(Loc.Tr("Fließt erst, wenn der Merker gesetzt ist – z. B. Lava bricht aus, wenn der Hebel umgelegt wird.",
                             "Only flows once the flag is set – e.g. lava breaks out when the lever is pulled."));
            }
            float delay = Slider(Loc.Tr("Nach", "After"), f.Delay ?? 0f, 0f, 1200f, "s");
            if (!Mathf.Approximately(delay, f.Delay ?? 0f))
            {
                // The delay is kept in whole seconds, and anything that rounds to 0 is stored as
                // null. For example, 0.4 s clears the delay, while 12.6 s becomes 13.
                f.Delay = Mathf.Round(delay) > 0f ? (float?)Mathf.Round(delay) : null;
                Change(objects: false, geometry: false, refresh: false);
            }
            EndSection();
        }

        /// <summary>The air bubble: its size (the contents are the point - swim into it to breathe).</summary>
        void DrawAirPocket(HazardSpec h)
        {
            // The diameter is read from Size[0], with 4 m as the default. It is shown in the
            // section header and edited by the slider.
            float d = InAt(h.Size, 0, 4f);
            if (!BeginSection("hazard.air", Loc.Tr("Luftblase", "Air bubble"),
                              $"Ø {d:0.#} m", true, IconId.Cloud)) return;
            float v = Slider(Loc.Tr("Durchmesser", "Diameter"), d, 1f, HpCapH, "m");
            if (!Mathf.Approximately(v, d))
            {
                // The sphere is stored as three equal half-metre-rounded axes, so for example a
                // diameter of 3.3 becomes 3.5 on X, Y and Z.
                h.Size = new[] { Mathf.Round(v * 2f) * 0.5f, Mathf.Round(v * 2f) * 0.5f, Mathf.Round(v * 2f) * 0.5f };
                Change(objects: true, geometry: false, refresh: true);
            }
            Hint(Loc.Tr("Unter Wasser: Wer mit dem Kopf in der Blase ist, bekommt schnell wieder Luft. Aufsteigende Blasen zeigen sie an.",
                        "Under water: whoever has their head in the bubble quickly gets air back. Rising bubbles show where it is."));
            EndSection();
        }

        /// <summary>The effect's color (RGB) as preset swatches.</summary>
        void InFogSwatches(EffectSpec e)
        {
            (string name, float[] rgb)[] presets = InFogPresets();
            // InSwatchGrid is given the count, 5 columns, a name, a color and an "is current" test
            // for each index. A non-negative result is treated as the clicked preset.
            int pick = InSwatchGrid(presets.Length, 5, k => presets[k].name,
                k => new Color(presets[k].rgb[0], presets[k].rgb[1], presets[k].rgb[2]),
                k => e.Color != null && e.Color.Length >= 3
                     && Mathf.Approximately(e.Color[0], presets[k].rgb[0])
                     && Mathf.Approximately(e.Color[1], presets[k].rgb[1]));
            if (pick >= 0)
            {
                // The preset array is cloned, so the effect owns its own color array.
                e.Color = (float[])presets[pick].rgb.Clone();
                Change(objects: true, geometry: false, refresh: true);
            }
        }

        /// <summary>
        /// A new array of five localized presets is built on every call, so the names follow the
        /// current language.
        /// </summary>
        static (string name, float[] rgb)[] InFogPresets() => new[]
        {
            (Loc.Tr("Grau", "Gray"), new[] { 0.55f, 0.55f, 0.58f }),
            (Loc.Tr("Lila", "Purple"), new[] { 0.45f, 0.35f, 0.6f }),
            (Loc.Tr("Grün", "Green"), new[] { 0.35f, 0.5f, 0.35f }),
            (Loc.Tr("Weiß", "White"), new[] { 0.85f, 0.87f, 0.9f }),
            (Loc.Tr("Rot", "Red"), new[] { 0.55f, 0.2f, 0.15f })
        };

        static string InEffectsSummary(List<EffectSpec> effects)
        {
            if (effects == null || effects.Count == 0) return Loc.Tr("keine", "none");
            // At most the first three effect labels are listed. For example, five effects give
            // three names followed by " …".
            return string.Join(", ", effects.Take(3).Select(e => EffectLabel(e.Kind))) + (effects.Count > 3 ? " …" : "");
        }

        /// <summary>One island object of the map – toggle it and nudge it.</summary>
        void DrawNative(int index)
        {
            // When the catalog entry or its GameObject is gone, the inspector shows only a header
            // and a warning, and no controls.
            NativeCatalog.Entry entry = NativeCatalog.Get(index);
            if (entry == null || entry.Go == null)
            {
                InspectorHeader(Loc.Tr("Insel-Objekt", "Island object"), Loc.Tr("Nicht mehr vorhanden", "No longer available"), null, IconId.Island);
                Callout(Loc.Tr("Dieses Insel-Objekt gibt es in der Szene nicht mehr.",
                               "This island object no longer exists in the scene."), CalloutKind.Warn);
                return;
            }
            PeakMap map = EditorSession.Map;
            NativeSpec spec = NativeCatalog.SpecOf(map, index, false);
            bool hidden = spec != null && spec.Hidden;
            // Segment 99 is labelled "Nadir". Other segments are shown 1-based, so segment 0 reads
            // "Segment 1".
            string headerCount = (entry.Segment == 99 ? "Nadir" : $"Segment {entry.Segment + 1}")
                + (hidden ? Loc.Tr(" · ausgeblendet", " · hidden") : spec != null ? Loc.Tr(" · geändert", " · modified") : "");
            InspectorHeader(Loc.Tr("Insel-Objekt", "Island object"), entry.Name, headerCount, IconId.Island);
            // Selection actions appear only when exactly one object is selected.
            if (EditorSession.Selection.Count == 1) Actions();

            // The button list decides the meaning of the index that IconButtons returns. Index 0
            // toggles hidden, and index 1 is the reset button, which is added only when a spec
            // exists. Reset calls NativeCatalog.Reset and then Commit instead of Change.
            List<(string label, IconId icon, bool active, string tip)> nv = new List<(string, IconId, bool, string)>
            {
                hidden ? (Loc.Tr("Einblenden", "Show"), IconId.Eye, false,
                          Loc.Tr("Wieder im Spiel zeigen", "Show it in game again"))
                       : (Loc.Tr("Ausblenden", "Hide"), IconId.EyeOff, false,
                          Loc.Tr("Im Spiel ausblenden  (Entf)", "Hide it in game  (Del)"))
            };
            if (spec != null)
                nv.Add((Loc.Tr("Zurücksetzen", "Reset"), IconId.Undo, false,
                        Loc.Tr("Alle Änderungen an diesem Objekt verwerfen", "Discard all changes to this object")));
            int pick = IconButtons(nv.ToArray());
            if (pick == 0)
            {
                NativeCatalog.SpecOf(map, index, true).Hidden = !hidden;
                Change(objects: true, geometry: false, refresh: true);
            }
            else if (pick == 1) { NativeCatalog.Reset(map, index); EditorSession.Commit(); }

            Spacer(4f);
            // The placement values are read live from the scene transform rather than from the
            // spec. Scale is taken from the X axis alone.
            Transform t = entry.Go.transform;
            Sel sel = new Sel(ForgeTag.Kind.Native, index);
            Vector3 euler = t.rotation.eulerAngles;
            float scale = t.localScale.x;

            if (BeginSection("native.place", Loc.Tr("Lage", "Placement"),
                             $"{euler.y:0}° · {InDec(scale, "0.##")}×", true, IconId.Move))
            {
                // Position, rotation and scale go through EditorSession with a Sel of kind Native,
                // and each edit is followed by the same Change call.
                Vector3Row(Loc.Tr("Position", "Position"), new[] { t.position.x, t.position.y, t.position.z }, "npos",
                    v => { EditorSession.SetPosition(sel, TerrainBuilder.Vec(v)); Change(objects: true, geometry: false, refresh: true); });
                InRotation(euler, v => { EditorSession.SetRotation(sel, v); Change(objects: true, geometry: false, refresh: true); });
                float ns = Slider(Loc.Tr("Skalierung", "Scale"), scale, 0.1f, 5f, "×");
                // A step button only sets ns. The comparison below then applies a slider change
                // and a step click through one path.
                Grid(InScaleSteps, 5, x => InDec(x) + "×", x => Mathf.Approximately(scale, x), x => ns = x);
                if (!Mathf.Approximately(ns, scale))
                {
                    EditorSession.SetScale(sel, ns);
                    Change(objects: true, geometry: false, refresh: true);
                }
                EndSection();
            }
            // Save the object as a template block that can be placed and scattered like any other.
            if (Button(Loc.Tr("Als Baustein übernehmen", "Use as a block"), false, IconId.Box,
                Loc.Tr("Legt eine Vorlage an, die sich wie jeder Baustein setzen und streuen lässt.",
                       "Creates a template that can be placed and scattered like any block.")))
            {
                // Register returns null when the object cannot be turned into a template. In that
                // case nothing is added or committed.
                string tkey = SceneTemplates.Register(entry.Go);
                if (tkey != null)
                {
                    map.SceneTemplates = map.SceneTemplates ?? new List<SceneTemplateSpec>();
                    // The stored template name is the registry key without its "scene:" prefix.
                    string plain = tkey.Substring("scene:".Length);
                    // A name that is already listed is not added twice. The commit, the palette
                    // refresh and the notice still run.
                    if (!map.SceneTemplates.Any(x => x.Name == plain))
                        map.SceneTemplates.Add(new SceneTemplateSpec
                        {
                            Name = plain, SourceName = entry.Name, Path = entry.Path,
                            Orig = new[] { entry.OrigPos.x, entry.OrigPos.y, entry.OrigPos.z }
                        });
                    EditorSession.Commit();
                    // Setting _paletteDirty asks the block palette to be rebuilt, so the new
                    // template appears there.
                    _paletteDirty = true;
                    string cat = PrefabCategories.Display("Insel-Bausteine");
                    EditorSession.Say(Loc.Tr($"„{plain}“ steht jetzt in den Bausteinen unter „{cat}“ (Biom-Filter „Insel“).",
                                             $"“{plain}” is now in the blocks under “{cat}” (biome filter “Island”)."), 5f, true);
                }
            }
            Spacer(4f);
            // This section starts collapsed. Its header says whether the object was scattered or
            // placed by the game.
            if (BeginSection("native.info", Loc.Tr("Herkunft", "Origin"), entry.Spawned ? Loc.Tr("gestreut", "scattered") : Loc.Tr("gesetzt", "placed"), false, IconId.Info))
            {
                KeyValue(Loc.Tr("Pfad", "Path"), entry.Path);
                KeyValue(Loc.Tr("Quelle", "Source"), entry.Spawned ? Loc.Tr("vom Spiel gestreut (hängt an der Saat der Karte)", "scattered by the game (depends on the map seed)") : Loc.Tr("vom Spiel gesetzt", "placed by the game"));
                Hint(Loc.Tr("Änderungen liegen in der Karte (natives) und gelten beim nächsten Aufbau.",
                            "Changes are stored in the map (natives) and apply on the next build."));
                EndSection();
            }
            Hint(Loc.Tr("2 verschiebt (mit Pfeilen oder frei), das Mausrad dreht. Ausgeblendete Objekte bleiben in der Liste („aus“) und lassen sich wieder einblenden.",
                        "2 moves (along arrows or freely), the mouse wheel rotates. Hidden objects stay in the list (“hidden”) and can be shown again."));
        }

        /// <summary>
        /// The 3D transform's rotation: turn around up (Y) plus tilt (X) and roll (Z).
        /// </summary>
        void InRotation(Vector3 euler, Action<Vector3> apply)
        {
            // Tilt and roll are shown as signed angles, so for example a stored X of 350° appears
            // as -10°. Rotation around Y keeps its 0 to 360 range.
            float tilt = InSigned(euler.x), roll = InSigned(euler.z);
            float dy = Slider(Loc.Tr("Drehung", "Rotation"), euler.y, 0f, 360f, "°");
            float dx = Slider(Loc.Tr("Kippen", "Tilt"), tilt, -180f, 180f, "°");
            float dz = Slider(Loc.Tr("Rollen", "Roll"), roll, -180f, 180f, "°");
            Vector3 next = euler;
            bool changed = false;
            if (!Mathf.Approximately(dy, euler.y)) { next.y = dy; changed = true; }
            // Signed slider values are wrapped back into 0 to 360 before storing. For example,
            // dragging tilt to -20° stores 340°.
            if (!Mathf.Approximately(dx, tilt)) { next.x = Mathf.Repeat(dx, 360f); changed = true; }
            if (!Mathf.Approximately(dz, roll)) { next.z = Mathf.Repeat(dz, 360f); changed = true; }
            // Only the axes whose slider moved are replaced, and apply runs once per frame with
            // all of them.
            if (changed) apply(next);
        }

        /// <summary>-180..180 of an angle, for a -180..180 slider.</summary>
        static float InSigned(float angle) => angle > 180f ? angle - 360f : angle;

        /// <summary>A compact number for the inspector's labels.</summary>
        static string InDec(float value, string format = "0.#") => UiNum(value, format);

        /// <summary>The display name of a primitive, NPC or custom rock key.</summary>
        static string InPrimLabel(string key)
        {
            // The key is lower-cased only for matching primitives. NPC and custom rock lookups,
            // and the raw fallback, use the key as passed.
            switch ((key ?? "").ToLowerInvariant())
            {
                case "prim:sphere": return Loc.Tr("Kugel", "Sphere");
                case "prim:cube": return Loc.Tr("Würfel", "Cube");
                case "prim:cylinder": return Loc.Tr("Zylinder", "Cylinder");
                case "prim:capsule": return Loc.Tr("Kapsel", "Capsule");
                case "prim:cone": return Loc.Tr("Kegel", "Cone");
                case "prim:dome": return Loc.Tr("Kuppel", "Dome");
                case "prim:torus": return Loc.Tr("Ring", "Torus");
                case "prim:wedge": return Loc.Tr("Keil", "Wedge");
                case "prim:tube": return Loc.Tr("Röhre", "Tube");
                case "prim:hex": return Loc.Tr("Sechseck", "Hexagon");
                default:
                    return NpcCatalog.Is(key) ? NpcCatalog.Label(key)
                         : CustomRocks.IsCustom(key) ? CustomRocks.NameOf(key)
                         : key;
            }
        }

        /// <summary>The bark skins for the bark dropdowns – label and file, "" for the first
        /// (fixed bark). Rebuilt when the language changes.</summary>
        static List<(string label, string file)> InBarkChoices()
        {
            // The list is rebuilt only when none is cached or Loc.Version has changed since it was
            // built. Otherwise the same list instance is returned.
            if (_inBarkChoices != null && _inBarkLoc == Loc.Version) return _inBarkChoices;
            List<(string label, string file)> list = new List<(string, string)>();
            // Each Barks tuple is read as file, German label and English label. The first entry is
            // given the file "" whatever its Item1 holds.
            for (int i = 0; i < BarkLook.Barks.Length; i++)
                list.Add((Loc.Tr(BarkLook.Barks[i].Item2, BarkLook.Barks[i].Item3),
                          i == 0 ? "" : BarkLook.Barks[i].Item1));
            _inBarkChoices = list; _inBarkLoc = Loc.Version;
            return list;
        }

        /// <summary>A float array's value, or the fallback.</summary>
        static float InAt(float[] values, int i, float fallback = 0f)
            => values != null && i < values.Length ? values[i] : fallback;

        /// <summary>A segment's short label; negative means everywhere.</summary>
        static string InSegmentShort(int slot)
            => slot < 0 ? Loc.Tr("überall", "everywhere") : SegmentFocus.Label(slot);

        /// <summary>
        /// An empty material reads "auto". The surface label is appended after a dot only when a
        /// surface is set.
        /// </summary>
        string InMatSummary(string material, string surface)
            => (string.IsNullOrEmpty(material) ? Loc.Tr("auto", "auto") : SurfaceMaterials.Label(material, EditorSession.Map))
               + (string.IsNullOrEmpty(surface) ? "" : " · " + InSurfaceLabel(surface));

        /// <summary>
        /// An unset surface reads as "Normal", and an unknown surface key is shown as it stands.
        /// </summary>
        static string InSurfaceLabel(string surface) => (surface ?? "") switch
        {
            "" => Loc.Tr("normal", "Normal"),
            "ice" => Loc.Tr("Eis", "Ice"),
            "slippery" => Loc.Tr("rutschig", "Slippery"),
            "slide" => Loc.Tr("nur abwärts", "Downhill only"),
            _ => surface
        };

        /// <summary>
        /// Every key other than the three known ones, including none, gets the "climbs as usual"
        /// tip.
        /// </summary>
        static string InSurfaceTip(string surface) => (surface ?? "") switch
        {
            "ice" => Loc.Tr("Man rutscht beim Klettern ab und braucht mehr Ausdauer.", "You slip while climbing and use more stamina."),
            "slippery" => Loc.Tr("Man rutscht beim Klettern etwas ab.", "You slip a little while climbing."),
            "slide" => Loc.Tr("Man kann nur hinunterrutschen, nicht hochklettern.", "You can only slide down, not climb up."),
            _ => Loc.Tr("Klettert sich wie gewohnt.", "Climbs as usual.")
        };

        /// <summary>
        /// Draws the surface chooser and passes the chosen key to apply. An empty choice is passed
        /// as null, and clicking the current choice calls nothing.
        /// </summary>
        void InSurface(string current, Action<string> apply)
        {
            // The current value and the callback live in fields because the two delegates below
            // are created only once, through ??=, and read these fields each frame.
            _surfCur = current ?? ""; _surfApply = apply;
            InChoice(Loc.Tr("Oberfläche", "Surface"), InSurfaceKeys, InSurfaceLabel,
                _surfActive ??= x => _surfCur == x,
                _surfClick ??= x => { if (_surfCur == x) return; _surfApply(string.IsNullOrEmpty(x) ? null : x); },
                null, InSurfaceTip, Loc.Tr("Wie sich die Fläche beim Klettern verhält", "How the surface behaves when climbing"));
            // The callback is cleared once InChoice returns, so the click delegate can only apply
            // while InChoice is running inside this call.
            _surfApply = null;
        }
    }
}
