/*
 * Draws the editable effect list of a zone in the editor UI, one card per EffectSpec, and then the
 * controls for adding new effects. Each card branches on the effect's Kind string and writes
 * slider, toggle and grid results straight back into the spec, calling Change after every actual
 * edit. Several kinds encode a choice in the sign or nullness of a field: a negative Amount means
 * draining, and a null field means the default. Removals and goal-frame builds are handed to Later
 * as closures that re-check their target before acting.
 */
using System.Collections.Generic;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor;

internal sealed partial class EditorUi : MonoBehaviour
{
    /// <summary>
    /// Edits the given list in place, so the caller's spec sees every change. Pass heading false
    /// when the caller already draws its own title. The list must not be null, because Count is
    /// read straight away.
    /// </summary>
    private void InEffects(List<EffectSpec> effects, bool heading)
    {
        // The heading shows the current number of effects as its badge, for example "Effects 3".
        if (heading) Heading(Loc.Tr("Effekte", "Effects"), effects.Count.ToString());
        // An empty list still falls through to the add-effect section at the end, so the user can
        // add the first effect from here.
        if (effects.Count == 0)
            Muted(Loc.Tr("Noch kein Effekt – unten einen hinzufügen.", "No effect yet – add one below."));

        for (var k = 0; k < effects.Count; k++)
        {
            var e = effects[k];
            // A C# for loop shares one k across all iterations, so the deferred removal closure
            // needs its own copy of the index.
            var index = k;
            BeginCard();
            // The row is split into a label that is 30 wide narrower than the row, and a 24-wide
            // trash button pinned to the right edge.
            var row = Line(22f);
            Lbl(new Rect(row.x, row.y, row.width - 30f, row.height),
                EffectLabel(e.Kind), _labelBold);
            if (ButtonAt(new Rect(row.xMax - 24f, row.y, 24f, row.height), "",
                    _ghost, EditorUi.IconId.Trash,
                    Loc.Tr("Effekt entfernen", "Remove effect"))) Later(() =>
            {
                // By the time the deferred removal runs, the list may have shrunk or shifted. It
                // removes only when the same EffectSpec instance is still at that index, so a
                // stale click never deletes a neighbour.
                if (index < effects.Count && ReferenceEquals(effects[index], e))
                {
                    effects.RemoveAt(index);
                    Change();
                }
            });

            // Status kinds and "healall" share one rate UI. The slider works on the magnitude, and
            // for status kinds the sign of Amount stores the direction. For example, Amount -0.05
            // shows rate 0.05 with "Drain" selected.
            if (ForgeEffectZone.TryStatus(e.Kind, out var status) || e.Kind == "healall")
            {
                // The range 0.002 to 0.3 per second covers bar fill times from about 500 s down to
                // about 3 s.
                var rate = Slider(
                    ForgeEffectZone.TryStatus(e.Kind, out _)
                        ? Loc.Tr("Stärke/s", "Strength/s")
                        : Loc.Tr("Heilrate/s", "Heal rate/s"),
                    Mathf.Abs(e.Amount), 0.002f, 0.3f);
                // Only status kinds can drain, so for "healall" remove stays false and any rate is
                // stored as a positive value.
                var remove = ForgeEffectZone.TryStatus(e.Kind, out _) && e.Amount < 0f;
                if (ForgeEffectZone.TryStatus(e.Kind, out _))
                    Grid(new[]
                    {
                        (Label: Loc.Tr("aufbauen", "Build up"), Remove: false),
                        (Label: Loc.Tr("abbauen", "Drain"), Remove: true)
                    }, 2, o => o.Label, o => o.Remove == remove, o =>
                    {
                        // Switching direction flips only the sign and keeps the magnitude. The
                        // rate check below compares against Mathf.Abs, so it does not fire a
                        // second Change for the same click.
                        remove = o.Remove;
                        e.Amount = remove ? -Mathf.Abs(e.Amount) : Mathf.Abs(e.Amount);
                        Change();
                    });
                // Approximately keeps float jitter from the slider from marking the map as changed
                // on every redraw.
                if (!Mathf.Approximately(rate, Mathf.Abs(e.Amount)))
                {
                    e.Amount = remove ? -rate : rate;
                    Change();
                }

                // Max guards the division. At a rate of 0.05 the text reads "about 20 s".
                Muted(Loc.Tr($"Balken voll bzw. leer in etwa {1f / Mathf.Max(rate, 0.001f):0} s",
                    $"Bar full or empty in about {1f / Mathf.Max(rate, 0.001f):0} s"));
                InEdge(e);
            }
            else if (e.Kind == "fog")
            {
                // Nebel nur drinnen: verdeckt genau die Zone, von außen
                // kommt niemand daran, und nach draußen hängt nichts nach.
                var density = Slider(Loc.Tr("Dichte", "Density"), e.Amount, 0f, 3f);
                // Density is stored as the raw slider value in the range 0 to 3, without rounding.
                if (!Mathf.Approximately(density, e.Amount))
                {
                    e.Amount = density;
                    Change();
                }

                // Colour swatches come first and the soft edge second, and both edit the same
                // spec.
                InFogSwatches(e);
                InEdge(e);
                var smooth = Slider(Loc.Tr("Nachglätten", "Smoothing"),
                    e.Fade ?? 0.4f, 0f, 5f, "s");
                // A null Fade is treated as 0.4 seconds, both for display and for comparison, so
                // leaving the slider alone keeps the field null.
                if (!Mathf.Approximately(smooth, e.Fade ?? 0.4f))
                {
                    // The value is stored in tenths of a second, so 1.27 becomes 1.3.
                    e.Fade = Mathf.Round(smooth * 10f) / 10f;
                    Change();
                }

                Hint(Loc.Tr(
                    "Nutzt den Höhennebel des Spiels (wie im Sumpf) und gilt, solange man in der Zone ist – die Oberkante der Zone ist die Nebelgrenze. Er wird innerhalb des weichen Rands dichter und ist an der Grenze ganz weg – beim Hinausgehen hängt draußen kein Nebel nach. Nachglätten = kurze Zeitglättung obendrauf. Von außen sieht man ihn nicht – dafür „Nebelkörper (sichtbar)“.",
                    "Uses the game's height fog (like in the swamp) while you are inside the zone – the top of the zone is the fog line. It thickens across the soft edge and is fully gone at the boundary – no fog lingers outside once you leave. Smoothing = a short extra time smoothing. It isn't visible from outside – use “Fog volume (visible)” for that."));
            }
            else if (e.Kind == "trigger")
            {
                // Wenn–dann in der Spielwelt: Wer die Zone betritt, löst
                // die Aktionen aus.
                DlgCondition(Loc.Tr("Nur wenn", "Only if"), e.If, "trg" + index, v =>
                {
                    // The condition is stored as given. Unlike the launch case further down, blank
                    // text is not turned into null here.
                    e.If = v;
                    Change();
                });
                // Each of the dialog controls is keyed with "trg" plus the card index, so two
                // trigger cards keep separate widget state.
                DlgActions(e.Actions, v => e.Actions = v, "trg" + index, DlgWorldActionKinds);
                // Once is stored as true or null, never as false, so a trigger that can repeat
                // leaves the field unset.
                var once = e.Once ?? false;
                var newOnce = Toggle(Loc.Tr("Nur einmal je Runde", "Only once per round"), once,
                    Loc.Tr("Danach löst die Zone für niemanden mehr aus.", "After that the zone no longer triggers for anyone."));
                if (newOnce != once)
                {
                    e.Once = newOnce ? true : null;
                    Change();
                }

                // A null message is shown as an empty field.
                var say = TextRow(Loc.Tr("Meldung", "Message"), e.Say ?? "", "trgsay" + index);
                if (say != (e.Say ?? ""))
                {
                    // Clearing the text stores null instead of an empty string.
                    e.Say = say.Length > 0 ? say : null;
                    Change();
                }

                Hint(Loc.Tr(
                    "Wer die Zone betritt, löst die Aktionen aus – z. B. Merker setzen („Höhle entdeckt“) oder einen Zähler hochzählen. Objekte mit „Nur sichtbar, wenn …“ und Gespräche reagieren darauf.",
                    "Whoever enters the zone triggers the actions – e.g. set a flag (“cave found”) or count a counter up. Objects with “Only visible when …” and conversations react to it."));
            }
            else if (e.Kind == "fogvolume")
            {
                // A fog volume gets a default FogVolumeSpec the first time its card is drawn. The
                // local alias then edits that same object.
                var fog = e.Volume ??= new FogVolumeSpec();
                // Art des Nebels: eine Nebelbank füllt den Bereich
                // gleichmäßig, ein Sichtnebel hält die Mitte klar und
                // läßt alles zurückweichen, bis hinter den klaren Ring
                // volle Sicht bleibt.
                var reveal = fog.Clear > 0f;
                Grid(new[]
                {
                    (Label: Loc.Tr("Nebelbank", "Fog bank"), Reveal: false),
                    (Label: Loc.Tr("Sichtnebel", "Sight fog"), Reveal: true)
                }, 2, o => o.Label, o => o.Reveal == reveal, o =>
                {
                    // Clicking the mode that is already active does nothing, so the stored radii
                    // stay as they are.
                    if (o.Reveal != reveal)
                    {
                        // Sight fog starts with a clear radius of 15 m. Returning to a fog bank
                        // sets Clear to 0, which is what the mode test above reads.
                        fog.Clear = o.Reveal ? 15f : 0f;
                        // The transition width is raised to 40 m only when it is below HpCapH, so
                        // a wider transition the user set earlier is kept.
                        if (o.Reveal && fog.ClearFade < HpCapH) fog.ClearFade = 40f;
                        Change();
                    }
                });
                Muted(reveal
                    ? Loc.Tr("Sichtnebel: um dich herum klar, dahinter dicht – was weiter weg liegt, taucht erst beim Näherkommen auf.",
                        "Sight fog: clear around you, dense beyond – things further away only appear as you get closer.")
                    : Loc.Tr("Nebelbank: gleichmäßiger Nebel genau in der Zone – von außen als Nebelwand sichtbar, drinnen begrenzte Sicht.",
                        "Fog bank: even fog exactly inside the zone – visible from outside as a wall of fog, limited view inside."));
                // Visibility runs from 5 to 400 m and is stored in whole metres.
                var inner = Slider(Loc.Tr("Sichtweite", "Visibility"), fog.Visibility, 5f, 400f, "m");
                if (!Mathf.Approximately(inner, fog.Visibility))
                {
                    fog.Visibility = Mathf.Round(inner);
                    Change();
                }

                // The two radius sliders appear only for sight fog. For a fog bank, Clear is 0 and
                // ClearFade is left untouched.
                if (reveal)
                {
                    var clear = Slider(Loc.Tr("Klar bis", "Clear up to"), fog.Clear, 2f, 200f, "m");
                    if (!Mathf.Approximately(clear, fog.Clear))
                    {
                        fog.Clear = Mathf.Round(clear);
                        Change();
                    }

                    var transit = Slider(Loc.Tr("Übergang", "Transition"), fog.ClearFade, 2f, 200f, "m");
                    if (!Mathf.Approximately(transit, fog.ClearFade))
                    {
                        fog.ClearFade = Mathf.Round(transit);
                        Change();
                    }
                }

                // Edge and Top are both 0 to 80 m and are rounded to whole metres, so 12.6 becomes
                // 13.
                var edge = Slider(Loc.Tr("Weiche Ränder", "Soft edges"), fog.Edge, 0f, 80f, "m");
                if (!Mathf.Approximately(edge, fog.Edge))
                {
                    fog.Edge = Mathf.Round(edge);
                    Change();
                }

                var ceiling = Slider(Loc.Tr("Weiche Oberkante", "Soft top"), fog.Top, 0f, 80f, "m");
                if (!Mathf.Approximately(ceiling, fog.Top))
                {
                    fog.Top = Mathf.Round(ceiling);
                    Change();
                }

                // Wolkigkeit: zerzaust den Rand und die Oberkante in
                // Schwaden. 0 = glatte Wand.
                var wisp = Slider(Loc.Tr("Wolkigkeit", "Cloudiness"), fog.Noise, 0f, 1f);
                // Cloudiness is kept to two decimals, so 0.437 is stored as 0.44.
                if (!Mathf.Approximately(wisp, fog.Noise))
                {
                    fog.Noise = Mathf.Round(wisp * 100f) / 100f;
                    Change();
                }

                // Wie groß die Schwaden sind, in Metern.
                var wispSize = Slider(Loc.Tr("Schwadengröße", "Wisp size"), fog.NoiseSize, 5f, 150f, "m");
                // Wisp size is stored in whole metres between 5 and 150.
                if (!Mathf.Approximately(wispSize, fog.NoiseSize))
                {
                    fog.NoiseSize = Mathf.Round(wispSize);
                    Change();
                }

                var lit = Slider(Loc.Tr("Folgt dem Tageslicht", "Follows daylight"), fog.Lit, 0f, 1f);
                if (!Mathf.Approximately(lit, fog.Lit))
                {
                    // The daylight factor is kept to hundredths, like cloudiness.
                    fog.Lit = Mathf.Round(lit * 100f) / 100f;
                    Change();
                }

                // Reichweite: ohne Angabe dünnt der Nebel mit der Entfernung
                // aus und endet an der Sichtweite der Kamera (1500 m).
                // Fest heißt: er wird nie ausgedünnt.
                var fixedFar = fog.FullRange.HasValue && fog.FullRange.Value < 0f;
                var fixedTo = Toggle(Loc.Tr("Aus jeder Entfernung voll", "Full strength at any distance"), fixedFar,
                    Loc.Tr("Der Nebel bleibt auch aus vielen Kilometern so dicht und so geformt wie eingestellt.",
                        "The fog keeps its density and shape as set, even from many kilometers away."));
                if (fixedTo != fixedFar)
                {
                    // Turning the toggle on stores the -1 marker. Turning it off clears the field
                    // back to null, not to a distance.
                    fog.FullRange = fixedTo ? -1f : (float?)null;
                    Change();
                }

                // The distance slider is hidden while the fixed mode is on, because a negative
                // value has no distance to show.
                if (!fixedTo)
                {
                    var possibleFar = OptionalSlider(Loc.Tr("Volle Stärke bis", "Full strength up to"), fog.FullRange,
                        0f, 0f, 5000f, "m");
                    if (possibleFar != fog.FullRange)
                    {
                        // Values under 5 m, including a cleared slider, become null. Anything else
                        // is rounded to tens, so 1234 becomes 1230.
                        fog.FullRange = possibleFar >= 5f
                            ? Mathf.Round(possibleFar.Value / 10f) * 10f
                            : (float?)null;
                        Change();
                    }
                }

                // The note follows the same three states as FullRange. The "is > 0f" pattern also
                // rejects null, so only a real distance is shown.
                Muted(fixedTo
                    ? Loc.Tr(
                        "Immer volle Stärke – auch hinter der Sichtweite der Spielkamera (1500 m).",
                        "Always full strength – even beyond the game camera's view distance (1500 m).")
                    : fog.FullRange is > 0f
                    ? Loc.Tr(
                        "Bis " + InDec(fog.FullRange.Value, "0.#") + " m Abstand volle Stärke, dahinter dünnt er langsam aus. Auch hinter der Sichtweite der Spielkamera (1500 m) sichtbar.",
                        "Full strength up to " + InDec(fog.FullRange.Value, "0.#") + " m away, beyond that it slowly thins out. Also visible beyond the game camera's view distance (1500 m).")
                    : Loc.Tr(
                        "Wie bisher: dünnt mit dem Abstand aus (Ränder werden weicher) und endet an der Sichtweite der Spielkamera (1500 m).",
                        "As before: thins out with distance (edges get softer) and ends at the game camera's view distance (1500 m)."));
                // This swatch row is drawn after the range controls and writes to the effect, not
                // to the FogVolumeSpec.
                InFogSwatches(e);
                Hint(Loc.Tr(
                    "Sichtbarer Nebel genau im Zonenbereich (auch mit freiem Umriss). Sichtweite = nach so vielen Metern ist alles verdeckt. Weiche Ränder/Oberkante lassen ihn ausfransen statt als Kasten zu enden. Folgt dem Tageslicht = nachts dunkler. Mit „Nebel (Sicht drinnen)“ kombinierbar.",
                    "Visible fog exactly inside the zone (free outlines too). Visibility = after this many meters everything is hidden. Soft edges/top let it fray instead of ending as a box. Follows daylight = darker at night. Can be combined with “Fog (view inside)”."));
            }
            else if (e.Kind == "dark")
            {
                // Dunkelheit nur im Bereich. 0 = stockdunkel,
                // 1 = kaum abgedunkelt.
                var keep = Slider(Loc.Tr("Restlicht", "Remaining light"), e.Amount, 0f, 1f);
                // Remaining light is kept to hundredths between 0 (pitch black) and 1.
                if (!Mathf.Approximately(keep, e.Amount))
                {
                    e.Amount = Mathf.Round(keep * 100f) / 100f;
                    Change();
                }

                // The label bands are: below 0.03 pitch black, below 0.2 very dark, below 0.6 dim,
                // otherwise slightly dimmed.
                Muted(e.Amount < 0.03f ? Loc.Tr("stockdunkel – ohne Lampe sieht man nichts", "pitch black – nothing visible without a lamp")
                    : e.Amount < 0.2f ? Loc.Tr("sehr dunkel – Umrisse gerade noch zu ahnen", "very dark – outlines barely visible")
                    : e.Amount < 0.6f ? Loc.Tr("dämmrig", "dim")
                    : Loc.Tr("leicht abgedunkelt", "slightly dimmed"));
                InEdge(e);
                var lights = InDarkPresets();
                // A preset is highlighted when it is the Normal one and no colour is stored, or
                // when its first and third tint components match the stored colour.
                var pick = InSwatchGrid(lights.Length, 5, k => lights[k].Label,
                    k => new Color(lights[k].Tint[0], lights[k].Tint[1], lights[k].Tint[2]),
                    k => lights[k].Normal && e.Color == null ||
                         e.Color != null && e.Color.Length >= 3 &&
                         Mathf.Approximately(e.Color[0], lights[k].Tint[0]) &&
                         Mathf.Approximately(e.Color[2], lights[k].Tint[2]));
                // InSwatchGrid returns a negative value when nothing was clicked.
                if (pick >= 0)
                {
                    // Picking Normal clears the colour to null. Any other preset stores its own
                    // copy through Clone, so later edits cannot reach the shared preset array.
                    e.Color = lights[pick].Normal ? null : (float[])lights[pick].Tint.Clone();
                    Change();
                }

                Hint(Loc.Tr(
                    "Nimmt dem Bereich das Licht der Welt – Höhlen, Keller, dunkle Wälder. Taschenlampen, Laternen und Feuer leuchten weiter. Das Licht liegt in einem 5-m-Raster: Kanten sind nie messerscharf, der weiche Rand macht den Übergang. Wirkt sofort und für alle; Sturm, Kälte und Pilze bleiben, wie sie sind.",
                    "Takes the world's light away from the area – caves, cellars, dark woods. Flashlights, lanterns and fires keep shining. Light sits on a 5 m grid: edges are never razor sharp, the soft edge makes the transition. Works instantly and for everyone; storms, cold and mushrooms stay as they are."));
            }
            else if (e.Kind == "sky")
            {
                Callout(Loc.Tr(
                    "Überschreibt den Himmel der Karte und der Etappe, solange ein Spieler in der Zone ist – jeder sieht den Himmel seines eigenen Standorts. Im Editor gilt die Kamera als Standort.",
                    "Overrides the map's and the stage's sky while a player is inside the zone – everyone sees the sky of where they are. In the editor the camera counts as the location."),
                    EditorUi.CalloutKind.Info);
                // The callback keeps the effect's own Fade when the editor replaces the SkySpec,
                // and a null result becomes a fresh SkySpec, so clearing the sky does not drop the
                // fade setting.
                DrawSkyEditor(e.Sky, v =>
                {
                    var fade = e.Sky?.Fade;
                    e.Sky = v ?? new SkySpec();
                    e.Sky.Fade = fade;
                }, "zs" + index, false, () => Change());
                if (e.Sky != null)
                {
                    // A null Fade reads as 3 seconds. The slider runs from 0 to HpCapH seconds.
                    var fade = Slider(Loc.Tr("Überblenden", "Fade"), e.Sky.Fade ?? 3f, 0f, HpCapH, "s");
                    if (!Mathf.Approximately(fade, e.Sky.Fade ?? 3f))
                    {
                        // The fade is stored in half seconds, so 2.3 becomes 2.5.
                        e.Sky.Fade = Mathf.Round(fade * 2f) / 2f;
                        Change();
                    }

                    var priority = NumberField(Loc.Tr("Vorrang", "Priority"), e.Priority ?? 0, "zsp" + index);
                    // The number field is rounded to an integer before comparing, so typing 1.2
                    // over a stored 1 does not count as a change.
                    if (Mathf.RoundToInt(priority) != (e.Priority ?? 0))
                    {
                        // A priority of 0 is stored as null, the same as unset.
                        e.Priority = Mathf.RoundToInt(priority) != 0 ? Mathf.RoundToInt(priority) : null;
                        Change();
                    }

                    Hint(Loc.Tr(
                        "Überlappen sich Himmelszonen, gewinnt der höhere Vorrang, bei Gleichstand die zuletzt betretene (z. B. Höhle = 1 in einer Schlucht = 0). Beim Verlassen kommt der Himmel darunter zurück.",
                        "Where sky zones overlap, the higher priority wins; on a tie the one entered last (e.g. cave = 1 inside a canyon = 0). On leaving, the sky underneath returns."));
                }
            }
            else if (e.Kind == "launch")
            {
                // Der Sprung selbst: Pads, Schanzen, Aufwinde.
                e.Launch ??= new LaunchSpec { Force = 25f, Ragdoll = 0.5f };
                // The angles shown are derived from the direction that ForgeLaunch uses for this
                // zone, so the sliders match what the game would launch with.
                var zoneDir = ForgeLaunch.ZoneDirection(e);
                // Pitch is the arcsine of the y component. The clamp keeps rounding error just
                // above 1 from producing NaN.
                var pitch = Mathf.Asin(Mathf.Clamp(zoneDir.y, -1f, 1f)) * Mathf.Rad2Deg;
                // Heading is measured from +Z toward +X and wrapped into 0 to 360. For example,
                // direction (1, 0, 0) gives 90°.
                var yaw = Mathf.Repeat(Mathf.Atan2(zoneDir.x, zoneDir.z) * Mathf.Rad2Deg, 360f);
                var alt = Slider(Loc.Tr("Winkel über der Waagerechten", "Angle above horizontal"), pitch, 0f, 90f, "°");
                // When the launch points straight up (above 89.5° both before and after the
                // slider), heading has no meaning, so its slider is hidden and the old yaw is
                // kept.
                var head = pitch > 89.5f && alt > 89.5f ? yaw
                    : Slider(Loc.Tr("Himmelsrichtung", "Heading"), yaw, 0f, 359f, "°");
                if (!Mathf.Approximately(alt, pitch) || !Mathf.Approximately(head, yaw))
                {
                    // Both angles are snapped to whole degrees before the vector is rebuilt.
                    float p = Mathf.Round(alt) * Mathf.Deg2Rad, h = Mathf.Round(head) * Mathf.Deg2Rad;
                    // The vector is rebuilt as a unit direction with three decimals. Pitch 45 and
                    // heading 90 give (0.707, 0.707, 0).
                    e.Dir = new[]
                    {
                        Mathf.Round(Mathf.Sin(h) * Mathf.Cos(p) * 1000f) / 1000f,
                        Mathf.Round(Mathf.Sin(p) * 1000f) / 1000f,
                        Mathf.Round(Mathf.Cos(h) * Mathf.Cos(p) * 1000f) / 1000f
                    };
                    Change();
                }

                // The launch spec created above always exists at this point, so the body editor
                // never receives null.
                DrawLaunchBody(e.Launch, false, false, () => Change());
                DlgCondition(Loc.Tr("Nur wenn", "Only if"), e.If, "lch" + index, v =>
                {
                    // A blank or whitespace-only condition is stored as null, which means the
                    // launch has no unlock flag.
                    e.If = string.IsNullOrWhiteSpace(v) ? null : v;
                    Change();
                });
                Hint(Loc.Tr(
                    "Wer die Zone betritt, fliegt einmal los (0° = Norden/+Z, 90° = gerade hoch) – unsichtbar, für Aufwinde, Schanzen, Loopings. „Nur wenn“ schaltet sie per Merker frei (z. B. flag:katapult): vorher passiert beim Betreten nichts, danach erst beim nächsten Betreten. Sichtbares Polster: ein Objekt wählen › Sprungpolster.",
                    "Whoever enters the zone is launched once (0° = north/+Z, 90° = straight up) – invisible, for updrafts, ramps, loops. “Only if” unlocks it by flag (e.g. flag:catapult): before that entering does nothing, afterwards it fires on the next entry. Visible pad: pick an object › Jump pad."));
            }
            else if (e.Kind == "push")
            {
                // Push strength is 0 to 150 m/s² and is stored as a whole number.
                var push = Slider(Loc.Tr("Stärke", "Strength"), e.Amount, 0f, 150f, "m/s²");
                if (!Mathf.Approximately(push, e.Amount))
                {
                    e.Amount = Mathf.Round(push);
                    Change();
                }

                InEdge(e);
                // A missing or too-short direction defaults to straight up.
                var pvec = e.Dir is { Length: >= 3 }
                    ? new Vector3(e.Dir[0], e.Dir[1], e.Dir[2])
                    : Vector3.up;
                // The "Upward" slider shows the y component of the normalized direction, from -1
                // to 1, rather than an angle.
                var ppitch = Mathf.Clamp(pvec.normalized.y, -1f, 1f);
                // Heading uses the raw x and z values. Atan2 ignores their common scale, so
                // normalizing is not needed for this step.
                var pheading = Mathf.Repeat(Mathf.Atan2(pvec.x, pvec.z) * Mathf.Rad2Deg, 360f);
                var pinclination = Slider(Loc.Tr("Nach oben", "Upward"), ppitch, -1f, 1f);
                var pdir = Slider(Loc.Tr("Himmelsrichtung", "Heading"), pheading, 0f, 359f, "°");
                if (!Mathf.Approximately(pinclination, ppitch) || !Mathf.Approximately(pdir, pheading))
                {
                    float a = Mathf.Round(pdir) * Mathf.Deg2Rad;
                    // The y value is snapped to steps of 1/HpCapH. The horizontal part is then
                    // sized so the vector stays unit length.
                    float y = Mathf.Round(pinclination * HpCapH) / HpCapH;
                    float flat = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
                    // For example, y = 0.6 with heading 0 gives flat = 0.8 and the direction (0,
                    // 0.6, 0.8). At y = ±1 the heading has no effect.
                    e.Dir = new[]
                    {
                        Mathf.Round(Mathf.Sin(a) * flat * 1000f) / 1000f,
                        y,
                        Mathf.Round(Mathf.Cos(a) * flat * 1000f) / 1000f
                    };
                    Change();
                }

                Hint(Loc.Tr(
                    "Drückt Spieler in der Zone dauerhaft in diese Richtung (0° = Norden/+Z). Seitwärts: 10 ≈ spürbarer Wind, 30 ≈ Förderband. Nach oben 1: ab 80 hebt es langsam an (Aufwind), 150 zügig.",
                    "Keeps pushing players inside the zone this way (0° = north/+Z). Sideways: 10 ≈ noticeable wind, 30 ≈ conveyor. Upward 1: from 80 it lifts slowly (updraft), 150 quickly."));
            }
            else if (e.Kind == "gravity")
            {
                // Schwerkraft in % (0–300, 5er Schritte).
                var gravity = ForgeEffectZone.GravityOf(e);
                // The slider works in percent from 0 to 300 and snaps to 5 % steps stored as a
                // fraction. For example, 47 % becomes 47/5 = 9.4, rounded to 9, times 0.05 = 0.45.
                var now = Mathf.Round(Slider(Loc.Tr("Schwerkraft", "Gravity"), gravity * 100f, 0f, 300f, "%") / 5f) * 0.05f;
                if (!Mathf.Approximately(now, gravity))
                {
                    // Updating the local value too means the label and the jump logic below use
                    // the new gravity in this same frame.
                    e.Amount = gravity = now;
                    Change();
                }

                // The bands are: below 2 % weightless, below 95 % lighter, 95–105 % normal, above
                // that heavier.
                Muted(gravity < 0.02f ? Loc.Tr("schwerelos – nach dem Absprung schwebt man; laufen bringt einen wieder hinaus", "weightless – you float after jumping; walking takes you back out")
                    : gravity < 0.95f ? Loc.Tr("leichter – höhere, weitere Sprünge, langsames Fallen, weniger Fallschaden", "lighter – higher, longer jumps, slow falls, less fall damage")
                    : gravity <= 1.05f ? Loc.Tr("normal wie im Spiel", "normal, as in the game")
                    : Loc.Tr("schwerer – flache Sprünge, schnelles Fallen, mehr Fallschaden", "heavier – flat jumps, fast falls, more fall damage"));
                // Sprungkraft: „an“ heißt automatisch, wie in echt – die ist
                // je schwächer die Schwerkraft umso stärker, und umgekehrt.
                // „Aus“ heißt: eigene, von der Schwerkraft unabhängige Kraft.
                var matching = !e.Jump.HasValue;
                // A null Jump means jump strength follows gravity automatically.
                var autoJump = Toggle(Loc.Tr("Sprungkraft passend", "Matching jump strength"), matching,
                    Loc.Tr("An: wie in echt – halbe Schwerkraft, doppelt so hoher Sprung (1 ÷ Schwerkraft, 35–1000 %). " +
                        "Aus: eigene Sprungkraft.",
                        "On: like real life – half gravity, twice as high a jump (1 ÷ gravity, 35–1000 %). " +
                        "Off: your own jump strength."));
                if (autoJump != matching)
                {
                    // Turning matching off seeds the custom value with the current automatic
                    // strength, snapped to 1/HpCapH steps, so the jump height does not change at
                    // the moment the toggle flips.
                    e.Jump = autoJump
                        ? (float?)null
                        : Mathf.Round(ForgeEffectZone.AutoJump(gravity) * HpCapH) / HpCapH;
                    Change();
                }

                // JumpOf gives the effective strength in both modes, so the read-only line below
                // can show the automatic value.
                var jump = ForgeEffectZone.JumpOf(e);
                if (e.Jump.HasValue)
                {
                    // The custom jump slider runs from 0 to 1000 % and is stored in 5 % steps like
                    // gravity, so 123 % becomes 1.25.
                    var nowJump = Mathf.Round(Slider(Loc.Tr("Sprungkraft", "Jump strength"), jump * 100f, 0f, 1000f, "%") / 5f) * 0.05f;
                    if (!Mathf.Approximately(nowJump, jump))
                    {
                        e.Jump = nowJump;
                        Change();
                    }
                }
                else
                {
                    Muted(Loc.Tr(
                        $"Sprungkraft {jump * 100f:0} %",
                        $"Jump strength {jump * 100f:0} %"));
                }

                InEdge(e);
                Hint(Loc.Tr(
                    "Ändert die Schwerkraft für Spieler in der Zone: 50 % = höher und weiter springen, langsam fallen " +
                        "(Mond ≈ 17 %), 200 % = kaum abheben, schnell fallen. Gilt in der Luft und für Umgefallene, nicht " +
                        "beim Klettern. Überlappende Zonen multiplizieren sich. Wirkt nur mit P bzw. „Hier spielen“.",
                    "Changes gravity for players inside the zone: 50 % = jump higher and further, fall slowly (moon ≈ 17 %), 200 % = barely leave the ground, fall fast. Applies in the air and to knocked-down players, not while climbing. Overlapping zones multiply. Only active with P or “Play here”."));
            }
            else if (e.Kind == "planet")
            {
                // The field is a sphere when Radius is positive. Null or zero means the owning
                // zone's own shape is the field.
                var sphere = e.Radius is > 0f;
                // The owning hazard may be null. Both its Size and its sphere test are only read
                // through null-tolerant paths.
                var owner = InOwnerHazard(effects);
                var oz = HazardBuilder.IsSphereZone(owner);
                Grid(new[]
                {
                    (Label: Loc.Tr("Kugel um die Mitte", "Sphere around the center"), Sphere: true),
                    (Label: oz ? Loc.Tr("Zonenkugel", "Zone sphere") : Loc.Tr("Zonenkasten", "Zone box"), Sphere: false)
                }, 2, o => o.Label, o => o.Sphere == sphere, o =>
                {
                    // Re-picking the current shape leaves the radius and the zone untouched.
                    if (o.Sphere == sphere) return;
                    // The starting radius is half the smallest side of the zone. For a zone sized
                    // (40, 80, 60) that gives 20. Without a usable Size it falls back to 30.
                    var halfExtent = owner?.Size is { Length: >= 3 }
                        ? Mathf.Min(owner.Size[0], Mathf.Min(owner.Size[1], owner.Size[2])) * 0.5f
                        : 30f;
                    // The radius is rounded and never below 2 m, matching the slider minimum.
                    // Choosing the zone shape clears it to null.
                    e.Radius = o.Sphere ? Mathf.Max(2f, Mathf.Round(halfExtent)) : (float?)null;
                    Change();
                });
                if (sphere)
                {
                    // Der Feldradius bestimmt die Kugel, die Zone wird passend gesetzt.
                    var field = Slider(Loc.Tr("Feldradius", "Field radius"), e.Radius!.Value, 2f, 400f, "m");
                    // Changing the radius also resizes the owning zone to a cube whose side is the
                    // diameter. Radius 25 makes it 50 × 50 × 50.
                    if (!Mathf.Approximately(field, e.Radius.Value))
                    {
                        e.Radius = Mathf.Round(field);
                        if (owner != null)
                            owner.Size = new[] { e.Radius.Value * 2f, e.Radius.Value * 2f, e.Radius.Value * 2f };
                        Change();
                    }
                }
                else
                {
                    Muted(oz ? Loc.Tr("Die Kugel der Zone ist das Feld (Radius-Griffe ziehen) – die Schwerkraft zieht zu ihrer Mitte.",
                            "The zone's sphere is the field (drag the radius handles) – gravity pulls toward its center.")
                        : Loc.Tr("Der Zonenkasten ist das Feld (Seitengriffe ziehen) – die Schwerkraft zieht zu seiner Mitte.",
                            "The zone box is the field (drag the side handles) – gravity pulls toward its center."));
                }

                // Laufen am Planeten: die Figuren laufen rundherum, kopfüber
                // unten auch, und die Kamera dreht mit. „Nur anziehen“ zieht
                // nur hin, die Figur bleibt aufrecht wie sonst auch.
                var walk = e.Walk != false;
                Grid(new[]
                {
                    (Label: Loc.Tr("Darauf laufen", "Walk on it"), Walk: true),
                    (Label: Loc.Tr("Nur anziehen", "Pull only"), Walk: false)
                }, 2, o => o.Label, o => o.Walk == walk, o =>
                {
                    if (o.Walk != walk)
                    {
                        e.Walk = o.Walk ? null : false;
                        Change();
                    }
                });
                Muted(walk
                    ? Loc.Tr("Spieler richten sich zum Zentrum aus und laufen rundherum, die Kamera dreht mit.",
                        "Players align to the center and walk all the way around, the camera turns along.")
                    : Loc.Tr("Spieler und Gegenstände werden zum Zentrum gezogen, Spieler bleiben aber aufrecht wie sonst – man fällt hin, läuft aber nicht an den Seiten.",
                        "Players and items are pulled toward the center, but players stay upright as usual – you fall onto it but don't walk on its sides."));
                // A missing or too-short Center is shown as the zero offset.
                var centerVec = e.Center is { Length: >= 3 } ? e.Center : InZero3;
                Vector3Row(Loc.Tr("Zentrum (Versatz)", "Center (offset)"), centerVec, "plc" + index, v =>
                {
                    // An offset within 0.001 of zero on every axis is stored as null, which the
                    // note below reads as the zone centre.
                    var atMid = Mathf.Abs(v[0]) < 0.001f && Mathf.Abs(v[1]) < 0.001f && Mathf.Abs(v[2]) < 0.001f;
                    e.Center = atMid ? null : new[] { v[0], v[1], v[2] };
                    Change();
                });
                Muted(e.Center == null
                    ? Loc.Tr("Zentrum = Zonenmitte (violettes Kreuz in der Ansicht).",
                        "Center = zone center (violet cross in the view).")
                    : Loc.Tr("Versatz in m von der Zonenmitte, dreht mit der Zone. 0 / 0 / 0 = Zonenmitte.",
                        "Offset in m from the zone center, rotates with the zone. 0 / 0 / 0 = zone center."));
                // The shown strength is clamped to 0–300 % and snapped to 5 % steps. An
                // out-of-range stored Amount is replaced as soon as the snapped value differs from
                // it.
                var strength = Mathf.Round(Slider(Loc.Tr("Stärke", "Strength"), Mathf.Clamp(e.Amount, 0f, 3f) * 100f, 0f, 300f, "%") / 5f) * 0.05f;
                if (!Mathf.Approximately(strength, e.Amount))
                {
                    e.Amount = strength;
                    Change();
                }

                InEdge(e);
                Hint(Loc.Tr(
                    "Wie in Super Mario Galaxy: In der Kugel (bzw. im Zonenkasten) zieht die Schwerkraft zur Zonenmitte – Spieler laufen rundherum, auch kopfüber unten, springen und klettern an Bergen darauf; Gegenstände fallen zur Mitte, Seile und Ranken hängen dorthin, Fallschirm, Gleiter, Ballons und Jetpack richten sich danach. Die Kamera dreht mit. Zone in die Mitte des Planeten setzen, Feldradius etwas größer als der Planet. Weicher Rand = Übergang von normaler Schwerkraft zum Feld. Spieler wirken nur mit P bzw. „Hier spielen“.",
                    "Like Super Mario Galaxy: inside the sphere (or the zone box) gravity pulls toward the zone center – players walk all the way around, upside down underneath too, jump and climb mountains on it; items fall toward the center, ropes and vines hang that way, parachutes, gliders, balloons and jetpacks follow it. The camera turns along. Put the zone at the planet's center, field radius a bit larger than the planet. Soft edge = transition from normal gravity to the field. Players are only affected with P or “Play here”."));
            }
            else if (e.Kind == "hit")
            {
                // Wer die Zone betritt, kriegt den Stoß – einmal, von der
                // Zonenmitte weg. Für eigene Fallen: Zone über Stacheln,
                // Feuer, eine Klippe.
                if (e.Hit == null)
                {
                    // A hit effect without a HitSpec gets defaults of knockback 25 and fall 1.
                    // Change is called because this fills in the spec even without user input.
                    e.Hit = new HitSpec { Knockback = 25f, Fall = 1f };
                    Change();
                }

                DrawHitBody(e.Hit);
                Hint(Loc.Tr(
                    "Wirkt einmal, wenn man die Zone betritt – Stoß von der Zonenmitte weg. Für eigene Fallen: Zone über Stacheln, Feuer …",
                    "Applies once when entering the zone – pushed away from its center. For your own traps: a zone over spikes, fire …"));
            }
            else if (e.Kind is "hold" or "start" or "checkpoint")
            {
                // Die Zone IST die Haltestelle / die Startlinie /
                // der Wiedereinstieg.
                var koth = e.Kind == "hold";
                // The three kinds share one slider. Whether the game mode's own rules apply is
                // checked only for "hold".
                var start = e.Kind == "start";
                // The game spec is resolved only for hold zones with a map loaded. Otherwise
                // gmKoth stays null and the per-zone branch runs.
                var gmKoth = koth && EditorSession.Map != null
                    ? GameSpec.Resolve(EditorSession.Map, out _)
                    : null;
                if (gmKoth?.KothRules != null)
                {
                    // Mit eigenen Regeln des Spielmodus gilt dessen Haltezeit
                    // für alle Haltezonen.
                    var inherited = gmKoth.KothR.Hold > 0f ? gmKoth.KothR.Hold : e.Amount > 1f ? e.Amount : 60f;
                    var shown = Slider(Loc.Tr("Haltezeit", "Hold time"), inherited, 5f, 600f, "s");
                    // The hold time snaps to 5 s steps, so 37 becomes 35.
                    var snapped = Mathf.Round(shown / 5f) * 5f;
                    // This edits the game mode, not the zone, so one change applies to every hold
                    // zone on the map. No local Change call is made here.
                    if (!Mathf.Approximately(snapped, inherited)) GmEdit(g =>
                    {
                        // KothR is assigned into KothRules before Hold is written.
                        g.KothRules = g.KothR;
                        g.KothRules.Hold = snapped;
                    });
                    Hint(Loc.Tr(
                        "Gilt für alle Haltezonen der Karte – dieselbe Einstellung wie Karte › Spielmodus › Regeln › Haltezeit.",
                        "Applies to all hold zones on the map – the same setting as Map › Game mode › Rules › Hold time."));
                }
                else
                {
                    // The ranges are: hold 0–600 s, start countdown 0–10 s, checkpoint number
                    // 1–50.
                    var hi = koth ? 600f : start ? 10f : 50f;
                    var lo = koth ? 0f : start ? 0f : 1f;
                    // The slider shows Amount clamped into that range, but the comparison below
                    // uses the raw Amount. A stored value outside the range, such as checkpoint 0,
                    // is therefore rewritten to the clamped value, 1.
                    var shown = Slider(koth ? Loc.Tr("Haltezeit", "Hold time") : start ? Loc.Tr("Countdown", "Countdown")
                        : Loc.Tr("Nummer", "Number"), Mathf.Clamp(e.Amount, lo, hi), lo, hi, koth || start ? "s" : "");
                    // Hold time snaps to 5 s. Countdown and checkpoint numbers snap to whole
                    // values.
                    var snapped = koth ? Mathf.Round(shown / 5f) * 5f : Mathf.Round(shown);
                    if (!Mathf.Approximately(snapped, e.Amount))
                    {
                        e.Amount = snapped;
                        Change();
                    }

                    Hint(koth
                        ? Loc.Tr(
                            "Wer die Zone so lange hält, gewinnt (Modus King of the Hill) bzw. ruft den Helikopter (Aufstieg mit Ziel „Zone halten“). Die Haltezeit unter Karte › Spielmodus geht vor, wenn sie gesetzt ist.",
                            "Whoever holds the zone this long wins (King of the Hill mode) or calls the helicopter (Ascent with goal “hold a zone”). The hold time under Map › Game mode wins if it is set.")
                        : start
                        ? Loc.Tr(
                            "Beim Betreten startet die Parcours-Uhr nach diesem Countdown.",
                            "Entering starts the course clock after this countdown.")
                        : Loc.Tr(
                            "Wiedereinstieg nach einem Sturz; kleinere Nummern überschreiben keine größeren.",
                            "Respawn point after a fall; lower numbers don't override higher ones."));
                }
            }
            else if (e.Kind is "capture" or "bombsite")
            {
                // Die Nummer: gleiche Nummer = eine Zone (mehrere Kästen).
                var letter = Mathf.Clamp(Mathf.RoundToInt(e.Amount), 1, 26);
                var shown = Mathf.Clamp(Mathf.RoundToInt(
                    Slider(Loc.Tr("Zone", "Zone"), letter, 1f, 26f)), 1, 26);
                // The second test also rewrites a non-integer Amount. For example, 2.4 is shown as
                // 2 and stored as 2.
                if (shown != letter || !Mathf.Approximately(e.Amount, letter))
                {
                    e.Amount = shown;
                    Change();
                }

                Muted(Loc.Tr("Buchstabe " + GmLetter(shown), "Letter " + GmLetter(shown)));
                if (e.Kind == "bombsite")
                    Hint(Loc.Tr(
                        "Sprengsatz: Hier legt der Bombenträger mit E halten die Bombe. Üblich sind zwei Zonen, A und B. Kästen mit derselben Nummer bilden eine Zone.",
                        "Bomb defusal: the bomb carrier plants the bomb here by holding E. Usually two sites, A and B. Boxes with the same number form one site."));
                else
                    Hint(Loc.Tr(
                        "Herrschaft: wer die Zone hält, sammelt Punkte. Gipfelsturm: die Angreifer erobern A, B, C … der Reihe nach. Kästen mit derselben Nummer bilden eine Zone. Die Eroberungszeit steht unter Karte › Spielmodus.",
                        "Domination: holding the zone scores points. Summit assault: attackers take A, B, C … in order. Boxes with the same number form one zone. Capture time is under Map › Game mode."));
            }
            else if (e.Kind == "escort")
            {
                // Die Nummer: die Wegpunkte werden der Reihe nach
                // abgefahren, der letzte ist das Ziel.
                var stop = Mathf.Clamp(Mathf.RoundToInt(e.Amount), 1, 50);
                var shown = Mathf.Clamp(Mathf.RoundToInt(
                    Slider(Loc.Tr("Wegpunkt", "Waypoint"), stop, 1f, 50f)), 1, 50);
                if (shown != stop || !Mathf.Approximately(e.Amount, stop))
                {
                    e.Amount = shown;
                    Change();
                }

                Hint(Loc.Tr(
                    "Eskorte: Der Wagen fährt die Wegpunkte der Reihe nach ab (1, 2, 3 …); der letzte ist das Ziel.",
                    "Escort: the cart drives the waypoints in order (1, 2, 3 …); the last one is the goal."));
            }
            else if (e.Kind == "defend")
            {
                Hint(Loc.Tr(
                    "Verteidigung: Gegner in dieser Zone beschädigen das Objekt (Lebenspunkte unter Karte › Spielmodus).",
                    "Defense: enemies inside this zone damage the objective (hit points under Map › Game mode)."));
            }
            else if (e.Kind == "ball")
            {
                Hint(Loc.Tr("Bergfußball: Hier liegt der Ball beim Anstoß und nach jedem Tor.",
                    "Football: the ball sits here at kick-off and after every goal."));
            }
            else if (e.Kind == "goal")
            {
                // Das Team verteidigt das Tor; landet der Ball drin,
                // bekommt das andere einen Punkt.
                var team = Mathf.Clamp(e.Team ?? 0, 0, 7);
                var shown = Mathf.Clamp(Mathf.RoundToInt(
                    Slider(Loc.Tr("Tor von Team", "Goal of team"), team + 1, 1f, 2f)) - 1, 0, 1);
                // A null Team is written out as an explicit team on first display, so the goal
                // always has an owner.
                if (shown != team || e.Team == null)
                {
                    e.Team = shown;
                    Change();
                }

                Hint(Loc.Tr(
                    "Dieses Team verteidigt das Tor – landet der Ball darin, bekommt das andere Team den Punkt.",
                    "This team defends the goal – if the ball lands inside, the other team scores."));
                // The first hazard in the current selection is checked again below, so only a
                // hazard selection passes.
                var heldH = System.Linq.Enumerable.FirstOrDefault(EditorSession.Selection, t => t.Kind is ForgeTag.Kind.Hazard);
                var goalMap = EditorSession.Map;
                // The button appears only when that selected hazard's Effects is this very list.
                // This prevents building a frame for a different zone than the one being edited.
                if (heldH.Kind is ForgeTag.Kind.Hazard && goalMap?.Hazards != null && heldH.Index < goalMap.Hazards.Count &&
                    ReferenceEquals(goalMap.Hazards[heldH.Index].Effects, effects))
                {
                    var hazardIndex = heldH.Index;
                    // The frame state is worked out from the list of goal zones that lack a frame,
                    // and only changes the button's wording.
                    var framed = !EditorSession.GoalZonesWithoutFrame().Contains(hazardIndex);
                    if (Button(framed ? Loc.Tr("Torgestell neu bauen", "Rebuild goal frame")
                        : Loc.Tr("Torgestell bauen", "Build goal frame"), EditorUi.Btn.Normal,
                        EditorUi.IconId.Box,
                        Loc.Tr("Pfosten, Latte und Netz passend um diese Zone. Holz und Netz wie unter Karte › Spielmodus › Spielfeld bauen.",
                            "Posts, crossbar and net fitted around this zone. Wood and net as set under Map › Game mode › Build a pitch.")))
                        Later(() =>
                        {
                            // The build is deferred with the hazard index captured. A name is
                            // reported only when BuildGoalFrame returns one.
                            var frame = EditorSession.BuildGoalFrame(hazardIndex, _pitch);
                            if (frame != null)
                                EditorSession.Say(Loc.Tr($"Torgestell „{frame}“ gebaut.", $"Goal frame “{frame}” built."));
                        });
                }
            }
            else if (e.Kind == "base")
            {
                // Ein Team hat sie (Flaggenraub, Beutezug), sonst ist die
                // Basis für alle.
                var ownedBase = e.Team.GetValueOrDefault(-1) >= 0;
                var owned = Toggle(Loc.Tr("Gehört einem Team", "Belongs to a team"), ownedBase,
                    Loc.Tr("Aus: Basis für alle (Beutezug jeder für sich).",
                        "Off: base for everyone (free-for-all treasure run)."));
                if (owned != ownedBase)
                {
                    // Switching ownership on starts at team 0. Switching it off clears the team to
                    // null.
                    e.Team = owned ? 0 : (int?)null;
                    Change();
                }

                if (e.Team != null)
                {
                    // The team slider shows 1–8 and stores 0–7.
                    var team = Mathf.Clamp(
                        Mathf.RoundToInt(Slider(Loc.Tr("Team", "Team"), e.Team.Value + 1, 1f, 8f)) - 1, 0, 7);
                    if (team != e.Team.Value)
                    {
                        e.Team = team;
                        Change();
                    }
                }

                Hint(Loc.Tr(
                    "Flaggenraub: hier steht die Flagge des Teams, hierhin bringt es die gegnerische. Beutezug: hierhin werden Schätze getragen.",
                    "CTF: the team's flag stands here and the enemy flag is brought here. Treasure run: treasures are carried here."));
            }
            else if (e.Kind is "treasure" or "victim")
            {
                // Spielmodus-Hinweise – was die Zone im Modus bedeutet.
                Muted(e.Kind == "treasure"
                    ? Loc.Tr("Hier taucht ein Schatz auf (Beutezug).", "A treasure appears here (treasure run).")
                    : Loc.Tr("Hier liegt ein Bergungsgut (Bergung) bzw. eine Geisel (Bergungsmission), das in die Rettungszone muss.",
                        "A rescue item (rescue) or a hostage (hostage rescue) lies here and must go to the rescue zone."));
            }
            else if (e.Kind == "extract")
            {
                Hint(Loc.Tr(
                    "Jäger: Gejagte, die hier ankommen, sind entkommen. VIP-Flucht: erreicht der VIP die Zone, gewinnt sein Team.",
                    "Hunters: hunted players who arrive here have escaped. VIP escape: if the VIP reaches the zone, their team wins."));
            }
            else if (e.Kind == "eliminate")
            {
                Hint(Loc.Tr(
                    "Wer die Zone betritt, ist raus – in Kampf- und Partymodi geht der Abschuss an den, der zuletzt gestoßen hat (6 s). Unter die Arena oder über Wasser/Lava legen.",
                    "Entering the zone means you're out – in combat and party modes the takedown goes to whoever shoved last (6 s). Put it under the arena or over water/lava."));
            }
            else if (e.Kind == "spectate")
            {
                Hint(Loc.Tr(
                    "Wer in „Letzter steht“-Modi keine Leben mehr hat, wird hier lebend abgesetzt statt Geist zu werden – zuschauen, laufen, winken. Er bleibt raus (die Wertung zählt seine Ausfälle), Wackelblöcke lösen für ihn nicht aus, und fällt er zurück in die Arena, steht er gleich wieder hier. Auf festen Boden außer Sprungweite legen, z. B. ums Lagerfeuer.",
                    "In last-one-standing modes, whoever has no lives left is put down here alive instead of becoming a ghost – watch, walk, wave. They stay out (the score counts their deaths), shaky blocks don't trigger for them, and if they fall back into the arena they're right back here. Place it on solid ground out of jumping range, e.g. around the campfire."));
            }
            else if (e.Kind == "arena")
            {
                Hint(Loc.Tr(
                    "Wer schon raus ist und vom Zuschauerplatz hier hineinspringt, steht sofort wieder auf dem Platz. Spieler in der Runde merken nichts. Über die ganze Arena legen.",
                    "Whoever is already out and jumps in here from the spectator area is put right back on it. Players still in the round notice nothing. Cover the whole arena."));
            }
            else if (e.Kind is "respawn" or "finish")
            {
                // Respawn and finish zones have no settings either. The kind only picks which of
                // the two notes is shown.
                Muted(e.Kind == "finish" ? Loc.Tr("Ziel des Parcours: hält die Uhr an.", "Course finish: stops the clock.")
                    : Loc.Tr("Schleim/Wasser: zurück zum letzten Checkpoint (sonst Start).",
                        "Slime/water: back to the last checkpoint (otherwise the start)."));
            }
            else
            {
                // Every remaining kind falls back to this note. Only "stamina" gets its own text,
                // and all others read as a safe zone.
                Muted(e.Kind == "stamina" ? Loc.Tr("Ausdauer sinkt in der Zone nicht und füllt sich auf.", "Stamina doesn't drop inside the zone and refills.")
                    : Loc.Tr("Kein Schaden, keine Zustände in der Zone.", "No damage and no afflictions inside the zone."));
            }

            EndCard();
        }

        // The add section is drawn once below all cards, even when the list is empty.
        Spacer(2f);
        InCaption(Loc.Tr("Effekt hinzufügen", "Add effect"), null);
        // EffectGroupItems returns one item array per entry of EffectGroups, read at the same
        // index.
        var groups = EffectGroupItems();
        for (var g = 0; g < EffectGroups.Length; g++)
        {
            var items = groups[g];
            // Empty groups are skipped entirely, caption included.
            if (items.Length == 0) continue;
            Muted(Loc.Tr(EffectGroups[g].De, EffectGroups[g].En));
            // The grid receives the same list, so added effects appear as new cards the next time
            // this is drawn.
            InEffectGrid(items, effects);
        }
    }
}
