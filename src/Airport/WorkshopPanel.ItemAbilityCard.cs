/*
 * Draws one editable card for an item ability in an immediate-mode panel and returns the height it
 * used, so the caller can stack the next card below it. AbilityCard moves a y cursor down the
 * card. Each slider, check row and picker writes straight into the AbilityDef through ref
 * parameters. Which rows appear depends on the ability kind and its trigger. At the end the card
 * calls Clamped and paints a coloured stripe down its left edge. FlightRows is a shared helper
 * that both launch variants use for their tumbling-flight settings.
 */
using System.Linq;
using UnityEngine;
using LorviNex.Build.Items;
using String = System.String;

namespace LorviNex.Airport;

/// <summary>
/// What an item can DO – a list of abilities per item.
///
/// Each ability is a small chain – “when this happens, do that” – drawn as one
/// card: what it is, which trigger, its settings, its cost, its effect and its
/// loop sound.
/// </summary>
internal sealed partial class WorkshopPanel
{
    // An ability as a card: what it is | which trigger | the details |
    // remove. The details are slider rows, lined up in the column beside the
    // trigger.

    private float AbilityCard(float x, float y, float w, ItemDef d, AbilityDef a, int index)
    {
        // Height of the small muted note labels. Each note is placed 6 px above the current
        // cursor, tucked under the slider just drawn, and then the cursor advances 14 px for it.
        const float g = 18f;
        var top = y;
        // Key prefix for every control on this card. Each row appends its own suffix, so index 2
        // gives "ie_ab2f" for the strength slider, and two cards of the same kind keep separate
        // control state.
        var id = "ie_ab" + index;
        // Content is indented 14 px so the 3 px stripe at x stays clear. iw shrinks by the same
        // amount, so content still ends at x + w.
        var ix = x + 14;
        var iw = w - 14;

        // Header row with icon, upper-cased kind name and hint. The hint's width stops 70 px short
        // so it does not run under the remove button at the right edge.
        IconAt(new Rect(ix, y + 4, 22, 22), AbilityIcon(a.Do), AbilityColor);
        Label(new Rect(ix + 30, y, iw * 0.4f, 30), AbilityDef.KindName(a.Do).ToUpperInvariant(), St(F.Title, 15, Ws.Text));
        Label(new Rect(ix + 30 + iw * 0.25f, y, iw * 0.75f - 70, 30), AbilityDef.KindHint(a.Do),
            St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft));
        if (IconButton(new Rect(x + w - 32, y + 1, 28, 28), Icon.Cross, Btn.Ghost))
        {
            // Captures the current ability in a local, because the closure runs later through
            // Later rather than here.
            var gone = a;
            Later(() =>
            {
                // Abilities may already be null by the time the deferred removal runs, hence the
                // null-conditional.
                d.Abilities?.Remove(gone);
                // An emptied list is stored back as null, so an item with no abilities is
                // represented one way only.
                if (d.Abilities is { Count: 0 }) d.Abilities = null;
            });
        }

        // The header takes 36 px; everything below starts from here.
        y += 36;

        // The parachute opens by itself – an explanation instead of a trigger.
        if (a.Do == "parachute")
        {
            // Loc.Tr picks the German or English text. The parachute path shows only this
            // explanation and returns early: no trigger, cost, effect or loop rows, and Clamped is
            // not called.
            const string hint = "Öffnet sich nach 1,5 s im freien Fall von selbst – wie der Fallschirm des Spiels, "
                              + "auch aus der Tasche oder dem Rucksack – und wird dabei verbraucht. Kein "
                              + "Fallschaden, solange er offen ist.";
            const string hintEn = "Opens by itself after 1.5 s of free fall – like the game’s parachute, also from a "
                                  + "pocket or the backpack – and is used up. No fall damage while it is open.";
            var style = St(F.Body, 12, Ws.Text, TextAnchor.UpperLeft, wrap: true);
            // The wrapped text is measured at the card's inner width, so the label grows to as
            // many lines as it needs.
            var hh = Height(style, Loc.Tr(hint, hintEn), iw);
            Label(new Rect(ix, y, iw, hh), Loc.Tr(hint, hintEn), style);
            y += hh + 6;

            // The stripe must be drawn here too, because this early return skips the one at the
            // end of the method.
            Fill(new Rect(x, top, 3, y - top), AbilityColor, 1.5f);
            return y - top;
        }

        Caps(new Rect(ix, y, iw, 16), Loc.Tr("Auslöser", "Trigger"));
        y += 22;
        // The trigger choices depend on the ability kind. IndexOf gives -1 when the stored trigger
        // is not in that list, and then no segment is highlighted until one is picked.
        var triggers = AbilityDef.TriggersFor(a.Do);
        var cur = System.Array.IndexOf(triggers, a.On);
        // The predicate disables the "charge" segment unless the item allows charging; all other
        // triggers are always selectable.
        var pick = Segmented(new Rect(ix, y, iw, 34),
            triggers.Select(AbilityDef.TriggerName).ToList(), cur,
            i => triggers[i] != "charge" || d.ChargeAllowed);
        // A negative result from Segmented leaves the trigger unchanged.
        if (pick >= 0) a.On = triggers[pick];
        y += 40;

        // An empty hint adds no row and no height.
        var hintTxt = TriggerHint(a, d);
        if (hintTxt.Length > 0)
        {
            var st2 = St(F.Body, 11, Ws.Muted, TextAnchor.UpperLeft, wrap: true);
            var hh2 = Height(st2, hintTxt, iw);
            Label(new Rect(ix, y, iw, hh2), hintTxt, st2);
            y += hh2 + 6;
        }

        // What the ability does – its slider rows, indented beside the trigger
        // so the chain reads on one card.
        switch (a.Do)
        {
            // The guarded case must come before the plain "launch" case further down. C# takes the
            // first matching label, and the unguarded label would otherwise make this one
            // unreachable.
            case "launch" when a.Placed:
                // Standing, like the Cannon – it fires where it stands, only a
                // fuse to light.
                y += SliderRow(ix, y, iw, Loc.Tr("Stärke", "Strength"), ref a.Force, 10, 150,
                    id + "f", v => $"{v:0} m/s");
                Label(new Rect(ix + iw * 0.36f, y - 6, iw * 0.64f, g),
                    Loc.Tr("Scout-Kanone des Spiels: 40 m/s · beim Aufstellen zeigt ein Bogen die Flugbahn",
                        "Game's Scout Cannon: 40 m/s · an arc shows the trajectory while placing"), St(F.Body, 11, Ws.Muted));
                y += 14;
                // A placed launcher always shows the flight rows, while a hand launch shows them
                // only when it tumbles.
                y += FlightRows(ix, y, iw, a, id);
                y += SliderRow(ix, y, iw, Loc.Tr("Lunte", "Fuse"), ref a.Fuse, 0.5f, 10,
                    id + "fu", v => $"{v:0.0} s");
                // PlacedLook adds rows for how the placed object appears, and its height is added
                // like any other row.
                y += PlacedLook(ix, y, iw, a, d);
                break;

            // The rocket has its own burn time and fuel-like settings, so the cost section below
            // excludes it explicitly.
            case "rocket":
                // The game's rocket pack.
                y += SliderRow(ix, y, iw, Loc.Tr("Schub", "Thrust"), ref a.Force, 10, 80,
                    id + "f", v => $"{v:0}");
                Label(new Rect(ix + iw * 0.36f, y - 6, iw * 0.64f, g),
                    Loc.Tr("Raketenrucksack des Spiels: 30", "Game's rocket pack: 30"), St(F.Body, 11, Ws.Muted));
                y += 14;
                y += SliderRow(ix, y, iw, Loc.Tr("Brenndauer", "Burn time"), ref a.Burn, 0.3f, 3,
                    id + "b", v => $"{v:0.0} s");
                // Steering below 1 reads as "none"; the slider spans 0 to 600.
                y += SliderRow(ix, y, iw, Loc.Tr("Lenkung (WASD)", "Steering (WASD)"), ref a.Steer, 0, 600,
                    id + "s", v => v < 1 ? Loc.Tr("keine", "none") : $"{v:0}");
                y += SliderRow(ix, y, iw, Loc.Tr("Lunte", "Fuse"), ref a.Fuse, 0.5f, 3,
                    id + "fu", v => $"{v:0.0} s");
                y += CheckRow(ix, y, iw, Loc.Tr("Explodiert beim Aufprall (wie im Spiel)", "Explodes on impact (like in the game)"), ref a.Explode);
                break;

            case "thrust":  // a steady push in one direction
                y += SliderRow(ix, y, iw, Loc.Tr("Schub", "Thrust"), ref a.Force, 5, 60,
                    id + "f", v => $"{v:0}");
                Label(new Rect(ix + iw * 0.36f, y - 6, iw * 0.64f, g),
                    Loc.Tr("die Schwerkraft zieht mit ≈ 20 – darüber steigt man",
                        "gravity pulls with ≈ 20 – above that you rise"), St(F.Body, 11, Ws.Muted));
                y += 14;
                // The extra-upward row appears only when the push is not already straight up,
                // where it would add nothing.
                y += DirRow(ix, y, iw, a);
                if (a.Dir != "up") y += SliderRow(ix, y, iw, Loc.Tr("Zusätzlich nach oben", "Extra upward"), ref a.Lift, 0, 1,
                    id + "l", v => v < 0.02f ? "–" : ItemDef.Pct(v));
                // A climb cap under 0.1 m/s is displayed as no limit.
                y += SliderRow(ix, y, iw, Loc.Tr("Höchstes Steigtempo", "Max climb speed"), ref a.MaxRise, 0, 20,
                    id + "m", v => v < 0.1f ? Loc.Tr("ohne Grenze", "no limit") : $"{v:0.#} m/s");
                break;

            case "float":   // tied on, its rows mean something else
                // A tied-on float is a balloon. Its slider edits lift, the complement of Gravity,
                // and skips the generic float rows through the break inside this block.
                if (a.On == "tie")
                {
                    // The balloon – the % is how much of its own weight one
                    // balloon takes away.
                    var lift = 1 - a.Gravity;
                    // The label shows how many balloons cancel weight. Lift 0.25 gives ceil(1 /
                    // 0.25) = 4, and lift 0.3 gives ceil(3.33) = 4. Max(0.01) keeps the division
                    // finite.
                    y += SliderRow(ix, y, iw, Loc.Tr("Auftrieb je Ballon", "Lift per balloon"), ref lift, 0.02f, 1, id + "g",
                        v => ItemDef.Pct(v) + Loc.Tr($" · ab {Mathf.CeilToInt(1 / Mathf.Max(0.01f, v))} schwerelos",
                            $" · {Mathf.CeilToInt(1 / Mathf.Max(0.01f, v))}+ weightless"));
                    // Writes the edited lift back, for example lift 0.25 → Gravity 0.75.
                    a.Gravity = 1 - lift;
                    Label(new Rect(ix + iw * 0.36f, y - 6, iw * 0.64f, g),
                        Loc.Tr("Spiel-Ballon: 10 % – elf davon heben ab", "Game balloon: 10 % – eleven of them lift off"),
                        St(F.Body, 11, Ws.Muted));
                    y += 14;
                    y += SliderRow(ix, y, iw, Loc.Tr("Sprungkraft dazu", "Extra jump"), ref a.Jump, 1, 3, id + "j",
                        v => v < 1.02f ? "–" : $"+{(v - 1) * 100:0} %");
                    y += SliderRow(ix, y, iw, Loc.Tr("Platzt nach", "Pops after"), ref a.Lifetime, 2, 120, id + "lt",
                        v => $"{v:0} s");
                    y += SliderRow(ix, y, iw, Loc.Tr("Platzt in der Höhe", "Pops at height"), ref a.PopHeight, 5, 300, id + "ph",
                        v => $"{v:0} m");
                    break;
                }
                // Gravity runs from -1 to 1. Values below -0.02 read as rising, values within
                // ±0.02 as weightless, and anything else as a plain percentage.
                y += SliderRow(ix, y, iw, Loc.Tr("Schwerkraft", "Gravity"), ref a.Gravity, -1, 1,
                    id + "g", v => v < -0.02f ? Loc.Tr("steigt (" + ItemDef.Pct(v) + ")", "rises (" + ItemDef.Pct(v) + ")")
                                   : v < 0.02f ? Loc.Tr("schwerelos", "weightless") : ItemDef.Pct(v), true);
                y += SliderRow(ix, y, iw, Loc.Tr("Sprungkraft", "Jump power"), ref a.Jump, 0.5f, 3,
                    id + "j", v => $"×{v:0.0}");
                y += SliderRow(ix, y, iw, Loc.Tr("Höchstes Steigtempo", "Max climb speed"), ref a.MaxRise, 0, 20,
                    id + "m", v => v < 0.1f ? Loc.Tr("ohne Grenze", "no limit") : $"{v:0.#} m/s");
                break;

            case "glide":   // while falling, glide
                // Each glide value near zero shows a dash or "keeps speed" instead of a number.
                y += SliderRow(ix, y, iw, Loc.Tr("Fallbremse", "Fall brake"), ref a.Brake, 0, 1,
                    id + "b", v => v < 0.02f ? "–" : ItemDef.Pct(v));
                y += SliderRow(ix, y, iw, Loc.Tr("Bremse waagerecht", "Sideways brake"), ref a.SideBrake, 0, 1,
                    id + "s", v => v < 0.02f ? Loc.Tr("behält Tempo", "keeps speed") : ItemDef.Pct(v));
                y += SliderRow(ix, y, iw, Loc.Tr("Zug nach vorn", "Forward pull"), ref a.Forward, 0, 30,
                    id + "w", v => v < 0.1f ? "–" : $"{v:0}");
                break;

            case "rope":
                // The rope's range and length are separate sliders, with range 2–80 m and length
                // 1.5–30 m.
                y += SliderRow(ix, y, iw, Loc.Tr("Reichweite", "Range"), ref a.Range, 2, 80,
                    id + "rg", v => $"{v:0} m");
                Label(new Rect(ix + iw * 0.36f, y - 6, iw * 0.64f, g),
                    Loc.Tr("Seilkanone des Spiels: 30 m · klein (≈ 4 m) = Seilrolle an der Kante",
                        "Game's rope cannon: 30 m · short (≈ 4 m) = rope spool at the edge"), St(F.Body, 11, Ws.Muted));
                y += 14;
                y += SliderRow(ix, y, iw, Loc.Tr("Seillänge", "Rope length"), ref a.Length, 1.5f, 30,
                    id + "ln", v => $"{v:0.#} m");
                Label(new Rect(ix + iw * 0.36f, y - 6, iw * 0.64f, g),
                    Loc.Tr("Spiel: 22,5 m · mehr als 30 m (40 Glieder) erlaubt das Spiel nicht",
                        "Game: 22.5 m · the game allows at most 30 m (40 segments)"), St(F.Body, 11, Ws.Muted));
                y += 14;
                y += CheckRow(ix, y, iw, Loc.Tr("Anti-Seil – steigt vom Anker nach oben", "Anti-rope – rises up from the anchor"), ref a.Anti);
                break;

            case "chain":
                y += SliderRow(ix, y, iw, Loc.Tr("Reichweite", "Range"), ref a.Range, 5, 80,
                    id + "rg", v => $"{v:0} m");
                Label(new Rect(ix + iw * 0.36f, y - 6, iw * 0.64f, g),
                    Loc.Tr("Kettenwerfer des Spiels: 50 m", "Game's chain launcher: 50 m"), St(F.Body, 11, Ws.Muted));
                y += 14;
                // Two independent limits for aiming up and down, each from 0° to 85°.
                y += SliderRow(ix, y, iw, Loc.Tr("Steilster Winkel nach oben", "Steepest angle up"), ref a.AngleUp, 0, 85,
                    id + "au", v => $"{v:0}°");
                y += SliderRow(ix, y, iw, Loc.Tr("Steilster Winkel nach unten", "Steepest angle down"), ref a.AngleDown, 0, 85,
                    id + "ad", v => $"{v:0}°");
                Label(new Rect(ix + iw * 0.36f, y - 6, iw * 0.64f, g),
                    Loc.Tr("Spiel: 30° hoch, 44° runter · steiler = kein Fadenkreuz",
                        "Game: 30° up, 44° down · steeper = no crosshair"), St(F.Body, 11, Ws.Muted));
                y += 14;
                break;

            case "grapple":
                y += SliderRow(ix, y, iw, Loc.Tr("Reichweite", "Range"), ref a.Range, 5, 80,
                    id + "rg", v => $"{v:0} m");
                y += SliderRow(ix, y, iw, Loc.Tr("Zugtempo", "Pull speed"), ref a.Force, 5, 60,
                    id + "f", v => $"{v:0} m/s");
                // The extra-upward row is always shown for the grapple, unlike launch and thrust,
                // which hide it when aimed up.
                y += SliderRow(ix, y, iw, Loc.Tr("Zusätzlich nach oben", "Extra upward"), ref a.Lift, 0, 1,
                    id + "l", v => v < 0.02f ? "–" : ItemDef.Pct(v));
                Label(new Rect(ix + iw * 0.36f, y - 6, iw * 0.64f, g),
                    Loc.Tr("hebt über Kanten hinweg", "lifts you over ledges"), St(F.Body, 11, Ws.Muted));
                y += 14;
                y += SliderRow(ix, y, iw, Loc.Tr("Längste Zugzeit", "Longest pull"), ref a.HookTime, 0.3f, 6,
                    id + "ht", v => $"{v:0.0} s");
                y += CheckRow(ix, y, iw, Loc.Tr("Mitspieler heranziehen, wenn der Haken sie trifft", "Pull teammates in when the hook hits them"), ref a.Players);
                break;

            case "platform":
                // What appears – on jump the shelf is not offered; press gets a
                // range, jump a push upward.
                var spawns = AbilityDef.Spawns.Where(sp => a.On != "jump" || sp != "shelf").ToArray();
                Label(new Rect(ix, y, iw * 0.34f, 34), Loc.Tr("Was entsteht", "What appears"), St(F.Body, 13, Ws.Text));
                var spick = Segmented(new Rect(ix + iw * 0.36f, y, iw * 0.64f, 34),
                    spawns.Select(AbilityDef.SpawnName).ToList(), System.Array.IndexOf(spawns, a.Spawn));
                if (spick >= 0) a.Spawn = spawns[spick];
                y += 40;
                // Only the press trigger gets a range, and only the jump trigger gets an upward
                // push.
                if (a.On == "press") y += SliderRow(ix, y, iw, Loc.Tr("Reichweite", "Range"), ref a.Range, 2, 40,
                    id + "rg", v => $"{v:0} m");
                if (a.On == "jump")
                {
                    // A push below 0.5 m/s reads as "catch only", meaning the platform just
                    // catches the player.
                    y += SliderRow(ix, y, iw, Loc.Tr("Absprung nach oben", "Jump-off upward"), ref a.Force, 0, 30,
                        id + "f", v => v < 0.5f ? Loc.Tr("nur auffangen", "catch only") : $"{v:0} m/s");
                    Label(new Rect(ix + iw * 0.36f, y - 6, iw * 0.64f, g),
                        Loc.Tr("9 m/s ≈ 4 m höher – wie ein Doppelsprung von der Wolke",
                            "9 m/s ≈ 4 m higher – like a double jump off the cloud"), St(F.Body, 11, Ws.Muted));
                    y += 14;
                }
                break;

            case "piton":
                // Hammer time reuses the Charge field, from 0.5 s to 5 s.
                y += SliderRow(ix, y, iw, Loc.Tr("Hämmerzeit", "Hammer time"), ref a.Charge, 0.5f, 5,
                    id + "c", v => $"{v:0.0} s");
                Label(new Rect(ix + iw * 0.36f, y - 6, iw * 0.64f, g), Loc.Tr("Kletterhaken des Spiels: 2 s", "Game's piton: 2 s"), St(F.Body, 11, Ws.Muted));
                y += 14;
                break;

            case "launch":
                // A hand launch allows 3–100 m/s, while the placed variant above allows 10–150.
                y += SliderRow(ix, y, iw, Loc.Tr("Stärke", "Strength"), ref a.Force, 3, 100,
                    id + "f", v => $"{v:0} m/s");
                y += DirRow(ix, y, iw, a);
                if (a.Dir != "up") y += SliderRow(ix, y, iw, Loc.Tr("Zusätzlich nach oben", "Extra upward"), ref a.Lift, 0, 1,
                    id + "l", v => v < 0.02f ? "–" : ItemDef.Pct(v));
                // Ragdoll is how long the figure flies tumbling. Below 0.05 s it reads "upright",
                // and the flight rows below are hidden.
                y += SliderRow(ix, y, iw, Loc.Tr("Umgefallen fliegen", "Fly tumbling"), ref a.Ragdoll, 0, 4,
                    id + "r", v => v < 0.05f ? Loc.Tr("aufrecht", "upright") : $"{v:0.0} s");
                Label(new Rect(ix + iw * 0.36f, y - 6, iw * 0.64f, g),
                    Loc.Tr("umgefallen trägt der Schwung weit (wie die Kanone), aufrecht bremst die Figur schnell",
                        "tumbling carries far (like the cannon), upright the figure brakes quickly"), St(F.Body, 11, Ws.Muted));
                y += 14;
                // Fall protection below 0.05 s reads "no".
                y += SliderRow(ix, y, iw, Loc.Tr("Ohne Fallschaden", "No fall damage"), ref a.FallProtect, 0, 10,
                    id + "p", v => v < 0.05f ? Loc.Tr("nein", "no") : $"{v:0.#} s");
                if (a.Ragdoll > 0.05f)
                    y += FlightRows(ix, y, iw, a, id);
                // Charge time appears only for the charge trigger, which the trigger picker
                // enables only when the item allows charging.
                if (a.On == "charge")
                    y += SliderRow(ix, y, iw, Loc.Tr("Aufladezeit", "Charge time"), ref a.Charge, 0.2f, 4,
                        id + "c", v => $"{v:0.0} s");
                break;
        }

        // What it costs – charges, cooldown and stamina per launch for one-shot
        // abilities, fuel and stamina per second for continuous ones.
        if (!a.Placed && a.Do != "rocket" && (a.OneShot || a.Continuous))
        {
            y += 4;
            Caps(new Rect(ix, y, iw, 16), Loc.Tr("Kosten", "Cost")); y += 22;
            if (a.OneShot)
            {
                // A negative Uses means unlimited and maps to slider position 31, one step past
                // the largest count.
                var u = a.Uses < 0 ? 31f : a.Uses;
                y += SliderRow(ix, y, iw, Loc.Tr("Ladungen", "Charges"), ref u, 1, 31,
                    id + "u", v => v > 30.5f ? Loc.Tr("unbegrenzt", "unlimited") : $"{Mathf.RoundToInt(v)}×");
                // Converts back from the slider position: 30.6 → -1 (unlimited), and 7.4 → 7
                // charges.
                a.Uses = u > 30.5f ? -1 : Mathf.RoundToInt(u);
                y += SliderRow(ix, y, iw, Loc.Tr("Abklingzeit", "Cooldown"), ref a.Cooldown, 0, 10,
                    id + "cd", v => v < 0.05f ? "–" : $"{v:0.0} s");
                // Stamina per launch ranges from 0 to 0.5 and shows a dash below 0.005.
                y += SliderRow(ix, y, iw, Loc.Tr("Ausdauer je Abschuss", "Stamina per launch"), ref a.Stamina, 0, 0.5f,
                    id + "st", v => v < 0.005f ? "–" : ItemDef.Pct(v));
            }
            else
            {
                // Fuel – seconds of running; the end of the slider means
                // unlimited.
                var f = a.Fuel < 0 ? 121f : a.Fuel;
                // Fuel works the same way as charges: a stored -1 sits at 121, the end of the
                // slider.
                y += SliderRow(ix, y, iw, Loc.Tr("Treibstoff", "Fuel"), ref f, 1, 121,
                    id + "fu", v => v > 120.5f ? Loc.Tr("unbegrenzt", "unlimited") : $"{v:0} s");
                // 120.6 → -1 (unlimited), and 45.3 → 45 s. Whole seconds are kept.
                a.Fuel = f > 120.5f ? -1 : Mathf.Round(f);
                // The slider minimum is 1, so fuel here is either at least 1 or -1, and the note
                // appears only for finite fuel.
                if (a.Fuel > 0)
                {
                    Label(new Rect(ix + iw * 0.36f, y - 6, iw * 0.64f, g),
                        Loc.Tr("zählt nur, solange es wirkt – Restbalken am Inventarplatz",
                            "only counts while it works – bar on the inventory slot"), St(F.Body, 11, Ws.Muted));
                    y += 14;
                }
                y += SliderRow(ix, y, iw, Loc.Tr("Ausdauer je Sekunde", "Stamina per second"), ref a.Stamina, 0, 0.3f,
                    id + "st", v => v < 0.005f ? "–" : ItemDef.Pct(v));
            }
            // The empty-breaks-item option is offered only when a.Limited holds for the ability.
            if (a.Limited)
                y += CheckRow(ix, y, iw, Loc.Tr("Leer = Item verschwindet", "Empty = item disappears"), ref a.BreakWhenEmpty);
        }

        // The effect – for launchers only; thrust offers no blast, the others
        // no flame.
        if ((a.Do == "launch" && !a.Placed) || a.Do == "thrust" || a.Do == "rope" || a.Do == "chain" || a.Do == "grapple")
        {
            Caps(new Rect(ix, y, iw, 16), Loc.Tr("Effekt", "Effect")); y += 22;
            // Thrust may pick any effect except blast; the other kinds may pick any except flame.
            var fxs = AbilityDef.Fxs.Where(f => a.Do == "thrust" ? f != "blast" : f != "flame").ToArray();
            // ChipFlow returns the height its wrapped chips used, plus 8 px spacing. The selector
            // marks the chip that matches the stored effect.
            y += ChipFlow(new Rect(ix, y, iw, 60), fxs.Select(AbilityDef.FxName).ToList(),
                i => fxs[i] == a.Fx, out var fxPick, 26, null) + 8;
            // A negative pick means no chip was clicked, and the stored effect stays.
            if (fxPick >= 0) a.Fx = fxs[fxPick];
        }

        // The continuous sound while it works.
        if (a.Do == "thrust" || a.Do == "float" || a.Do == "glide")
        {
            // Only the three kinds that act over time get a loop sound.
            Caps(new Rect(ix, y, iw, 16), Loc.Tr("Dauerklang, solange es wirkt", "Loop sound while active")); y += 22;
            var loops = AbilityDef.Loops;
            y += ChipFlow(new Rect(ix, y, iw, 60), loops.Select(AbilityDef.LoopName).ToList(),
                i => loops[i] == a.Loop, out var loopPick, 26, null) + 8;
            if (loopPick >= 0) a.Loop = loops[loopPick];
        }

        // Runs after every row has written its value, including the values written back from the
        // balloon, charge and fuel temporaries.
        a.Clamped();
        // The stripe spans from the card's top to the final cursor, so it matches the returned
        // height.
        Fill(new Rect(x, top, 3, y - top), AbilityColor, 1.5f);
        return y - top;
    }

    /// <summary>The flight rows of a tumbling launch – until landing, gravity
    /// in flight and steering in the air.</summary>
    private float FlightRows(float x, float y, float w, AbilityDef a, string id)
    {
        // Same note height as on the card, because these rows use the same slider-plus-note
        // layout.
        const float g = 18f;
        var top = y;
        // The tumble-until-landing check comes first, then gravity and steering in flight.
        y += CheckRow(x, y, w, Loc.Tr("Bis zur Landung umgefallen fliegen (sonst bremst PEAK nach dem Aufstehen)",
            "Tumble until landing (otherwise PEAK brakes after standing up)"), ref a.UntilLanding);
        // Flight gravity ranges from 5 % to 150 %, shown as a percentage.
        y += SliderRow(x, y, w, Loc.Tr("Schwerkraft im Flug", "Gravity in flight"), ref a.FlightGravity, 0.05f, 1.5f,
            id + "fg", v => ItemDef.Pct(v));
        Label(new Rect(x + w * 0.36f, y - 6, w * 0.64f, g), Loc.Tr("weniger = flachere, weitere Bahn", "less = flatter, longer arc"),
            St(F.Body, 11, Ws.Muted));
        y += 14;
        // Air steering below 0.1 reads "off".
        y += SliderRow(x, y, w, Loc.Tr("Lenken in der Luft (WASD)", "Air steering (WASD)"), ref a.AirControl, 0f, 20f,
            id + "ac", v => v < 0.1f ? Loc.Tr("aus", "off") : $"{v:0}");
        // Returns only the height of these rows, which the card adds to its own cursor.
        return y - top;
    }
}
