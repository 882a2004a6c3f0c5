/*
 * Draws the editor inspector sections for burning props, jump pads and the jump cannon, and shaky
 * or crumbling props, plus the grid that adds effects to a list. Each section opens with
 * BeginSection and returns early when that call returns false. When the prop has no spec yet, the
 * section shows an explanation and a button that creates one. Otherwise sliders and toggles write
 * straight into the spec, where a null field means the default value. Creating, removing and
 * adding specs is deferred through Later. Every edit is reported through Change, with different
 * flag combinations depending on the section and kind of edit.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text; using UnityEngine; using Photon.Pun; using Newtonsoft.Json; using LorviNex.Format; using LorviNex.Build; using LorviNex.Npc;

namespace LorviNex.Editor;

internal sealed partial class EditorUi : MonoBehaviour
{
    /// <summary>Effects sorted by group; groups without a filter collect the game-mode effects.</summary>
    static (string Kind, string Label, string Sub, float Amount)[][] EffectGroupItems()
        => _effectGroupItems ??= EffectGroups.Select((g, i) =>
            EffectKinds.Where(x => g.Kinds == null ? GameModeEffectKinds.Contains(x.Kind) : g.Kinds.Contains(x.Kind)).ToArray()).ToArray();

    /// <summary>
    /// Lays the items out in three columns and never marks one as selected. An item with a negative
    /// Amount is labelled from its own Label/Sub pair, and any other item uses EffectLabel. A click
    /// adds a new EffectSpec inside Later, then calls Change.
    /// </summary>
    void InEffectGrid((string Kind, string Label, string Sub, float Amount)[] items, List<EffectSpec> effects)
        => Grid(items, 3, x => x.Amount < 0 ? Loc.Tr(x.Label, x.Sub) : EffectLabel(x.Kind), _ => false, x => Later(() =>
        {
            // Each kind gets its own starting values, and fields that do not fit the kind stay
            // null. For example, "launch" gets Dir (0,1,0), which is straight up, plus a
            // LaunchSpec with Force 25 and Ragdoll .5. "fog" gets a grey Color and Edge 10.
            // "planet" gets Edge 10 and Radius 30.
            effects.Add(new EffectSpec
            {
                Kind = x.Kind, Amount = x.Amount,
                Color = x.Kind == "fog" ? new[] { .55f, .55f, .58f } : x.Kind == "fogvolume" ? new[] { .85f, .87f, .9f } : null,
                Edge = x.Kind == "dark" ? 8 : x.Kind is "fog" or "planet" ? 10 : null, Radius = x.Kind == "planet" ? 30 : null,
                Volume = x.Kind == "fogvolume" ? new FogVolumeSpec() : null,
                Actions = x.Kind == "trigger" ? new List<string>() : null,
                Dir = x.Kind == "push" ? new[] { 0f, 0f, 1f } : x.Kind == "launch" ? new[] { 0f, 1f, 0f } : null,
                Launch = x.Kind == "launch" ? new LaunchSpec { Force = 25, Ragdoll = .5f } : null,
                Hit = x.Kind == "hit" ? new HitSpec { Knockback = 25, Fall = 1, Damage = .1f } : null,
                Sky = x.Kind == "sky" ? ForgeSky.PresetCopy("abend") : null,
            }); Change(true, false, true); }), true);

    /// <summary>
    /// Edits the prop's BurnSpec; a null Burn means the prop does not burn.
    /// </summary>
    void DrawBurn(PropSpec p)
    {
        var b = p.Burn;
        // The header summary reads "no" without a spec, "yes" for an unconditional burn, and
        // otherwise "if " followed by the condition text.
        if (!BeginSection("burn", Loc.Tr("Brennt", "Burning"), b == null ? Loc.Tr("nein", "no")
            : string.IsNullOrEmpty(b.If) ? Loc.Tr("ja", "yes") : Loc.Tr("wenn ", "if ") + DlgCondText(b.If), b != null, IconId.Fire)) return;
        if (b == null)
        {
            Muted(Loc.Tr("Das Objekt brennt wie die glühenden Felsen der Caldera: Flammen steigen von seiner Oberfläche, wer es berührt, darauf steht oder daran klettert, verbrennt sich und wird zurückgestoßen. In der Nähe wird es warm. Im Editor steht die Zeit – die Flammen siehst du mit P bzw. „Hier spielen“.",
                          "The object burns like the glowing rocks of the Caldera: flames rise from its surface, whoever touches it, stands on it or climbs it gets burned and pushed back. It's warm nearby. Time stands still in the editor – you see the flames with P or “Play here”."));
            // A fresh BurnSpec leaves every field null, so all the slider fallbacks below apply
            // until the user moves them.
            if (Button(Loc.Tr("Anzünden", "Set on fire"), Btn.Primary, IconId.Fire)) Later(() => { p.Burn = new BurnSpec(); Change(false, false, true); });
            EndSection(); return;
        }
        // Damage is stored as a fraction but shown as a percent: the fallback .06 shows as 6, and
        // dragging to 12 stores .12. Approximately keeps the field null and avoids a Change on
        // frames where the slider did not move.
        float d = Slider(Loc.Tr("Hitze bei Berührung", "Heat on touch"), (b.Damage ?? .06f) * 100, 0, 30, "%");
        if (!Mathf.Approximately(d, (b.Damage ?? .06f) * 100)) { b.Damage = d / 100f; Change(false, false, true); }
        // Bounce and Aura are stored as shown, without scaling; the fallbacks are 12 and 1.5 m.
        float bo = Slider(Loc.Tr("Rückstoß", "Knockback"), b.Bounce ?? 12, 0, 40, "");
        if (!Mathf.Approximately(bo, b.Bounce ?? 12)) { b.Bounce = bo; Change(false, false, true); }
        float au = Slider(Loc.Tr("Hitze-Umkreis", "Heat radius"), b.Aura ?? 1.5f, 0, 12, "m");
        if (!Mathf.Approximately(au, b.Aura ?? 1.5f)) { b.Aura = au; Change(false, false, true); }
        // The aura heat slider only appears while the effective radius is above zero. Setting the
        // radius to 0 hides the slider but keeps any stored AuraHeat.
        if ((b.Aura ?? 1.5f) > 0f)
        {
            // AuraHeat uses the same percent scaling, so the fallback .02 shows as 2.
            float ah = Slider(Loc.Tr("… Hitze im Umkreis", "… heat in radius"), (b.AuraHeat ?? .02f) * 100, 0, 15, "%");
            if (!Mathf.Approximately(ah, (b.AuraHeat ?? .02f) * 100)) { b.AuraHeat = ah / 100f; Change(false, false, true); }
        }
        // A Flames value of 0–300 % maps to a multiplier of 0–3; the fallback is 1.
        float fl = Slider(Loc.Tr("Flammen", "Flames"), (b.Flames ?? 1) * 100, 0, 300, "%");
        if (!Mathf.Approximately(fl, (b.Flames ?? 1) * 100)) { b.Flames = fl / 100f; Change(false, false, true); }
        bool glow = b.Glow ?? true;
        bool ng = Toggle(Loc.Tr("Glut auf der Oberfläche", "Embers on the surface"), glow, Loc.Tr("Verkohlte Haut mit glühenden Rissen und glühenden Kanten über dem Objekt.", "Charred skin with glowing cracks and glowing edges over the object."));
        // Turning the option back on stores null rather than true, so only the non-default off
        // state is saved. The Light toggle below does the same.
        if (ng != glow) { b.Glow = ng ? null : false; Change(false, false, true); }
        bool light = b.Light ?? true;
        bool nl = Toggle(Loc.Tr("Feuerlicht", "Fire light"), light, Loc.Tr("Flackerndes oranges Licht über dem Objekt.", "Flickering orange light above the object."));
        if (nl != light) { b.Light = nl ? null : false; Change(false, false, true); }
        // A blank or whitespace condition is stored as null, which makes the header show "yes"
        // again. This edit passes false as the last Change argument, while the sliders pass true.
        DlgCondition(Loc.Tr("Brennt nur wenn", "Burns only if"), b.If, "burn", v => { b.If = string.IsNullOrWhiteSpace(v) ? null : v; Change(false, false, false); });
        Muted(Loc.Tr("Mit Bedingung anzünden oder löschen: z. B. eine Fackel-Interaktion setzt flag:feuer, das Objekt brennt „nur wenn flag:feuer“.",
                      "Light or extinguish with a condition: e.g. a torch interaction sets flag:fire, the object burns “only if flag:fire”."));
        // Clearing Burn drops every stored burn value at once.
        if (Button(Loc.Tr("Löschen (brennt nicht mehr)", "Extinguish (no longer burning)"), Btn.Danger, IconId.Trash)) Later(() => { p.Burn = null; Change(false, false, true); });
        EndSection();
    }

    /// <summary>
    /// Edits LaunchSpec for jump pads, or for the placed Scout Cannon, which a null spec leaves at
    /// its game behaviour.
    /// </summary>
    void DrawLaunch(PropSpec p)
    {
        // The cannon is recognised only by this prefab name, ignoring case.
        bool cannon = string.Equals(p.Prefab, "ScoutCannon_Placed", StringComparison.OrdinalIgnoreCase);
        // This return comes before BeginSection, so NPCs, catalog items and prefabs with a
        // PhotonView anywhere in their children (including inactive ones) show no launch section
        // at all.
        if (!cannon && (NpcCatalog.Is(p.Prefab) || PrefabCatalog.TryGet(p.Prefab, out var po) && po != null
                        && (ItemCatalog.IsItem(po) || po.GetComponentInChildren<PhotonView>(true) != null)))
            return;                                         // NPCs, items and networked objects get no launch settings
        var l = p.Launch;
        string head = cannon ? Loc.Tr("Sprungkanone", "Jump cannon") : Loc.Tr("Sprungpolster", "Jump pad");
        // The summary rounds force to whole numbers and falls back to 45° for the cannon and 90°
        // for pads. For example, a new pad reads "25 m/s · 90°".
        string sub = l != null ? $"{l.Force:0} m/s · {l.Angle ?? (cannon ? 45 : 90):0}°"
            : cannon ? Loc.Tr("wie im Spiel", "like the game") : Loc.Tr("nein", "no");
        if (!BeginSection("launch", head, sub, l != null, IconId.Wind)) return;
        if (l == null)
        {
            Muted(cannon
                ? Loc.Tr("Die Scout-Kanone des Spiels: hineinstellen, Lunte mit E anzünden – wer drin steht, fliegt. Mit eigenen Werten fliegt man genau entlang des Rohrs: Kraft, Rohrwinkel, Lunte und Flugphase stellst du hier ein, der gelbe Bogen zeigt die Flugbahn.",
                         "The game's Scout Cannon: step in, light the fuse with E – whoever stands inside flies. With your own values you fly exactly along the barrel: set force, barrel angle, fuse and flight here, the yellow arc shows the trajectory.")
                : Loc.Tr("Wer auf die Oberseite tritt oder darauf landet, fliegt los – in Richtung des Objekts: 90° = gerade nach oben (entlang seiner Oberseite), weniger = schräg zu seiner Vorderseite (+Z). Drehst du das Objekt, dreht der Abschuss mit. Der gelbe Bogen zeigt die Flugbahn.",
                         "Whoever steps onto the top or lands on it gets launched – along the object: 90° = straight up (along its top), less = tilted toward its front (+Z). Rotate the object and the launch rotates with it. The yellow arc shows the trajectory."));
            // The cannon starts from a fuller preset (force 45, 45°, 1 s ragdoll, 60 % gravity,
            // air control 6, 3 s fuse). A pad only sets force 25, 90° and a .5 s ragdoll.
            if (Button(cannon ? Loc.Tr("Eigene Werte einstellen", "Set own values") : Loc.Tr("Zum Sprungpolster machen", "Make it a jump pad"), Btn.Primary, IconId.Wind))
                Later(() => { p.Launch = cannon ? new LaunchSpec { Force = 45, Angle = 45, Ragdoll = 1, FlightGravity = .6f, AirControl = 6, Fuse = 3 } : new LaunchSpec { Force = 25, Angle = 90, Ragdoll = .5f }; Change(false, false, true); });
            EndSection(); return;
        }
        // The angle slider is always shown here. Value edits report Change with false as the last
        // argument, unlike creating or removing the spec.
        DrawLaunchBody(l, cannon, true, () => Change(false, false, false));
        if (!cannon)
        {
            // The note names the prop's visibility condition, trimmed, when one is set.
            if (!string.IsNullOrWhiteSpace(p.When)) Callout(Loc.Tr("Wirkt erst, wenn sichtbar: solange „Nur sichtbar, wenn " + p.When.Trim() + "“ nicht gilt, ruht das Polster. Steht beim Erscheinen schon jemand darauf, fliegt er erst nach dem nächsten Betreten.",
                                                                 "Only works while visible: as long as “Only visible when " + p.When.Trim() + "” doesn’t hold, the pad rests. Anyone already standing on it when it appears only launches after stepping on again."), CalloutKind.Info);
            else Muted(Loc.Tr("Per Merker freischalten: oben „Nur sichtbar, wenn …“ setzen – verborgen ruht das Polster.", "Unlock it by flag: set “Only visible when …” above – while hidden the pad rests."));
            // Only an explicit false triggers the warning; a null Solid is treated as solid.
            if (p.Solid == false) Callout(Loc.Tr("Ohne Kollider kann niemand darauf stehen – man fällt hindurch, das Polster löst nur im Vorbeifallen aus.", "Without a collider nobody can stand on it – you fall through, the pad only fires while falling past."), CalloutKind.Warn);
        }
        // For the cannon, removing the spec restores the game's own cannon behaviour rather than
        // disabling it.
        if (Button(cannon ? Loc.Tr("Wie im Spiel (Werte weg)", "Like the game (drop values)") : Loc.Tr("Kein Sprungpolster mehr", "No longer a jump pad"), Btn.Danger, IconId.Trash)) Later(() => { p.Launch = null; Change(false, false, true); });
        EndSection();
    }

    /// <summary>Shared body of launch values for the jump cannon and pads: force, angle (only if the variant aims), bail-out, flight and fall protection.</summary>
    void DrawLaunchBody(LaunchSpec l, bool cannon, bool angle, Action changed)
    {
        // Force ranges from 5 to 150 and is rounded to whole m/s.
        float f = Slider(Loc.Tr("Kraft", "Force"), l.Force, 5, 150, "m/s");
        if (!Mathf.Approximately(f, l.Force)) { l.Force = Mathf.Round(f); changed(); }
        if (angle)
        {
            // The same fallbacks as the header apply. The cannon's slider stops at 89°, while a
            // pad can reach a vertical 90°.
            float am = l.Angle ?? (cannon ? 45 : 90);
            float a = Slider(cannon ? Loc.Tr("Rohrwinkel", "Barrel angle") : Loc.Tr("Winkel", "Angle"), am, 0, cannon ? 89 : 90, "°");
            if (!Mathf.Approximately(a, am)) { l.Angle = Mathf.Round(a); changed(); }
        }
        // Ragdoll time is snapped to tenths: 1.26 s becomes round(12.6)/10 = 1.3 s.
        float rd = l.Ragdoll ?? (cannon ? 1 : .5f), r = Slider(Loc.Tr("Umgefallen fliegen", "Fly tumbling"), rd, 0, 4, "s");
        if (!Mathf.Approximately(r, rd)) { l.Ragdoll = Mathf.Round(r * 10) / 10f; changed(); }
        bool unt = l.UntilLanding ?? true, ntf = Toggle(Loc.Tr("Bis zur Landung umgefallen fliegen", "Tumble until landing"), unt,
            Loc.Tr("Umgefallen bremst PEAK nicht – man fliegt weit und genau den gelben Bogen. Aus: nach „Umgefallen fliegen“ steht die Figur in der Luft auf und wird gebremst (0 s = aufrechter Hüpfer wie ein Sprungpilz).",
                   "Tumbling, PEAK doesn't brake – you fly far and exactly along the yellow arc. Off: after “Fly tumbling” the figure stands up mid-air and gets braked (0 s = upright hop like a bounce shroom)."));
        // On is the default and is stored as null; only false is kept.
        if (ntf != unt) { l.UntilLanding = ntf ? null : false; changed(); }
        // Gravity is shown as a percent and snapped to 5 % steps: 63 becomes round(12.6) = 13,
        // which is stored as .65.
        float fg = (l.FlightGravity ?? 1) * 100, ng = Slider(Loc.Tr("Schwerkraft im Flug", "Gravity in flight"), fg, 5, 200, "%");
        if (!Mathf.Approximately(ng, fg)) { l.FlightGravity = Mathf.Round(ng / 5) * .05f; changed(); }
        // Air control ranges from 0 up to HpCapH and is rounded to whole numbers.
        float ac = l.AirControl ?? 0, na = Slider(Loc.Tr("Lenken in der Luft (WASD)", "Air steering (WASD)"), ac, 0, HpCapH, "");
        if (!Mathf.Approximately(na, ac)) { l.AirControl = Mathf.Round(na); changed(); }
        // Fall protection is snapped to half seconds: 3.3 becomes round(6.6)/2 = 3.5. It falls
        // back to 3 s.
        float fp = l.FallProtect ?? 3, np = Slider(Loc.Tr("Fallschutz danach", "Fall protection"), fp, 0, 10, "s");
        if (!Mathf.Approximately(np, fp)) { l.FallProtect = Mathf.Round(np * 2) / 2; changed(); }
        if (cannon)
        {
            // The fuse slider exists only for the cannon; it starts at .5 s and uses the same
            // half-second snapping.
            float fuse = l.Fuse ?? 3, nf = Slider(Loc.Tr("Lunte", "Fuse"), fuse, .5f, 10, "s");
            if (!Mathf.Approximately(nf, fuse)) { l.Fuse = Mathf.Round(nf * 2) / 2; changed(); }
        }
        Hint(Loc.Tr("Scout-Kanone des Spiels ≈ 40 m/s. Der gelbe Bogen zeigt die Flugbahn bis zum Landepunkt (umgefallen genau, aufrecht geschätzt).",
                    "Game's Scout Cannon ≈ 40 m/s. The yellow arc shows the trajectory to the landing spot (tumbling exact, upright estimated)."));
    }

    /// <summary>
    /// Edits ShakySpec; a null spec leaves the prop solid.
    /// </summary>
    void DrawShaky(PropSpec p)
    {
        var sh = p.Shaky;
        // The summary uses the delay with one optional decimal, so the 2 s fallback reads "after 2
        // s" and 2.5 reads "after 2.5 s".
        string sub = sh == null ? Loc.Tr("nein", "no") : (sh.Crumble == true ? Loc.Tr("zerbröselt nach ", "crumbles after ") : Loc.Tr("nach ", "after ")) + (sh.Delay ?? 2).ToString("0.#") + " s";
        if (!BeginSection("shaky", Loc.Tr("Wackelt & stürzt", "Shaky & falling"), sub, sh != null, IconId.Warn)) return;
        if (sh == null)
        {
            Muted(Loc.Tr("Wie die Wackelfelsen des Spiels: Steht jemand darauf oder klettert daran, wackelt es und stürzt nach kurzer Zeit ab – bei allen Spielern gleichzeitig. Gut für Kletterwände, Brücken aus Brettern, Mutproben. Nicht zusammen mit Bewegung oder in einem bewegten Verbund.",
                          "Like the game's shaky rocks: if someone stands on it or climbs it, it shakes and falls shortly after – for all players at once. Good for climbing walls, plank bridges, dares. Not together with motion or in a moving unit."));
            if (Button(Loc.Tr("Wackeln lassen", "Make shaky"), Btn.Primary, IconId.Warn)) Later(() => { p.Shaky = new ShakySpec(); Change(false, false, true); });
            // The second button fills the spec from HoneycombShaky instead of the empty defaults.
            if (Button(Loc.Tr("Zerbröseln lassen (Wabenboden)", "Make it crumble (honeycomb floor)"), Btn.Normal, IconId.Grid,
                Loc.Tr("Glüht beim Betreten auf und zerfällt nach 1,1 s in Splitter – nichts bleibt liegen. Für den Modus Wackelboden.",
                       "Glows up when stepped on and falls apart into shards after 1.1 s – nothing stays behind. For the crumbling floor mode.")))
                Later(() => { p.Shaky = HoneycombShaky(); Change(false, false, true); });
            EndSection(); return;
        }
        // The warning only informs; the values below stay editable.
        if (p.Motion != null) Callout(Loc.Tr("Das Objekt hat eine Bewegung – Wackeln wird ignoriert.", "The object has a motion – shaking is ignored."), CalloutKind.Warn);
        // Shaky edits pass false as the last Change argument. Only creating and removing the spec
        // pass true.
        float d = Slider(Loc.Tr("Wackelt", "Shakes for"), sh.Delay ?? 2, .2f, 10, "s");
        if (!Mathf.Approximately(d, sh.Delay ?? 2)) { sh.Delay = d; Change(false, false, false); }
        // Shake is stored in metres and shown in centimetres: the fallback .05 shows as 5 cm.
        float s = Slider(Loc.Tr("Stärke", "Strength"), (sh.Shake ?? .05f) * 100, 1, 30, "cm");
        if (!Mathf.Approximately(s, (sh.Shake ?? .05f) * 100)) { sh.Shake = s / 100f; Change(false, false, false); }
        bool fall = sh.Fall ?? true;
        bool nf = Toggle(Loc.Tr("Stürzt danach ab", "Falls afterwards"), fall,
            Loc.Tr("Aus: wackelt nur (Schreckmoment) und bleibt stehen.", "Off: only shakes (scare) and stays."));
        // As with the other toggles, the default true is stored as null.
        if (nf != fall) { sh.Fall = nf ? null : false; Change(false, false, false); }
        // This branch uses the value read before the toggle, so a flip this frame shows or hides
        // these options on the next draw.
        if (fall)
        {
            bool crumble = sh.Crumble == true;
            // Crumble is stored as true or null, never false. The current choice is the one
            // highlighted in the grid.
            Grid(new[] { false, true }, 2, x => x ? Loc.Tr("Zerbröselt", "Crumbles") : Loc.Tr("Stürzt (Physik)", "Falls (physics)"), x => x == crumble,
                x => Later(() => { sh.Crumble = x ? true : null; Change(false, false, false); }), true,
                x => x ? Loc.Tr("Ist nach dem Wackeln sofort weg und zerfällt in Splitter, nichts bleibt liegen – für Wabenböden (Modus Wackelboden). Keine Physik, Hunderte Felder gehen.", "Gone right after shaking, falls apart into shards, nothing stays behind – for honeycomb floors (crumbling floor mode). No physics, hundreds of tiles are fine.")
                       : Loc.Tr("Fällt mit echter Physik, kullert den Hang hinab und bleibt liegen.", "Falls with real physics, rolls down the slope and stays there."));
            // Respawn falls back to 0, which the help text below describes as never coming back.
            float rs = Slider(Loc.Tr("Zurück nach", "Back after"), sh.Respawn ?? 0, 0, 120, "s");
            if (!Mathf.Approximately(rs, sh.Respawn ?? 0)) { sh.Respawn = rs; Change(false, false, false); }
            // The hit options and the physics note only apply to the physics fall, not to
            // crumbling.
            if (!crumble)
            {
                bool hitOn = sh.Hit != null;
                bool nh = Toggle(Loc.Tr("Trifft Spieler beim Fallen/Rollen", "Hits players while falling/rolling"), hitOn,
                    Loc.Tr("Solange es schneller als 2,5 m/s gegenüber dem Spieler fällt oder rollt: Wucht, Umwerfen und Schaden – schnellere Treffer wirken stärker. Wer auf dem Fels mitfällt, wird nicht getroffen.",
                           "While it falls or rolls faster than 2.5 m/s relative to the player: force, knockdown and damage – faster hits are stronger. Riding the rock down doesn’t count as a hit."));
                // Enabling the hit creates its own HitSpec (knockback 25, fall 1.5, damage .25);
                // disabling it drops the spec entirely.
                if (nh != hitOn) { sh.Hit = nh ? new HitSpec { Knockback = 25, Fall = 1.5f, Damage = .25f } : null; Change(false, false, false); }
                // The shared hit editor is drawn indented under the toggle while a HitSpec exists.
                if (sh.Hit != null) { BeginIndent(18); DrawHitBody(sh.Hit); EndIndent(); }
                Muted(Loc.Tr("Es fällt mit echter Physik, kullert den Hang hinab und bleibt liegen. 0 s = bleibt dort liegen (einmaliger Weg); sonst steht es nach so vielen Sekunden wieder an seinem Platz.",
                             "It falls with real physics, rolls down the slope and stays there. 0 s = stays lying there (one-way path); otherwise it is back in its place after that many seconds."));
            }
            else Muted(Loc.Tr("Wer darauf steht, fällt durch. 0 s = bleibt weg (wie in Fall Guys); sonst wächst es nach so vielen Sekunden nach. Vor „LOS!“ des Start-Countdowns löst nichts aus.",
                              "Whoever stands on it falls through. 0 s = stays gone (like Fall Guys); otherwise it grows back after that many seconds. Nothing triggers before the start countdown's “GO!”."));
        }
        // DrawShakyFx receives a callback that applies the given mutation to this spec and then
        // reports the change.
        DrawShakyFx(sh, change => { change(sh); Change(false, false, false); });
        // Removing the spec turns the prop back into a plain, fixed object.
        if (Button(Loc.Tr("Fest machen", "Make solid"), Btn.Danger, IconId.Trash)) Later(() => { p.Shaky = null; Change(false, false, true); });
        EndSection();
    }
}
