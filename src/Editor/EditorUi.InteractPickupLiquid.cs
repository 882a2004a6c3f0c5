/*
 * Draws the editor panels for a prop's E-interaction or item-pickup behaviour, and for a water or
 * lava hazard with its optional moving level, as immediate-mode GUI rows. DrawInteract hands item
 * prefabs over to DrawPickup; otherwise both offer a preset grid while no InteractSpec exists and
 * the editable fields once one does. Each row compares the widget's result with the stored value
 * and writes the spec and calls Change only on a difference. Empty text, zero and false are mostly
 * stored as null, so the spec keeps only non-default values. DrawLiquid creates the LiquidSpec on
 * demand and draws two separate sections, one for the liquid and one for the rising level.
 */
using System.Collections.Generic;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Npc;
using UnityEngine;

namespace LorviNex.Editor;

internal sealed partial class EditorUi : MonoBehaviour
{
    /// <summary>
    /// Item prefabs are checked first because picking them up replaces pressing E. All other props
    /// get a preset grid while Interact is null, and otherwise the field rows, a one-line summary
    /// and a remove button.
    /// </summary>
    private void DrawInteract(PropSpec p)
    {
        // Gegenstände zum Aufheben: Aktionen beim Aufheben statt Interaktion mit E.
        if (PrefabCatalog.TryGet(p.Prefab, out var iprefab) && iprefab != null && ItemCatalog.IsItem(iprefab)) { DrawPickup(p); return; }
        var It = p.Interact;
        // The header summary shows the E text, or "none" while no interaction exists. When
        // BeginSection returns false the method returns at once, and EndSection is only ever
        // called after a true result.
        if (!BeginSection("interact", Loc.Tr("Interaktion (E)", "Interaction (E)"), It != null ? (It.Text ?? "") : Loc.Tr("keine", "none"),
            It != null, IconId.Sparkle))
        {
            return;
        }
        if (It == null)
        {
            Muted(Loc.Tr("Spieler sehen das Objekt an und drücken E – dann passiert etwas: ein Merker wird gesetzt, ein Zähler zählt hoch, ein Gegenstand wird genommen oder gegeben … Darauf reagieren Objekte mit „Nur sichtbar, wenn …“, Bewegungen mit Merker-Uhr und NPC-Gespräche.",
                "Players look at the object and press E – then something happens: a flag is set, a counter counts up, an item is taken or given … Objects with “Only visible when …”, motions with a flag clock and NPC conversations react to it."));
            // The selected predicate always returns false, so no preset is highlighted. Any key
            // other than count, chest, item and buy falls through to the switch label, which is
            // the "flag" entry. Choosing a key replaces the whole spec with InteractPreset(k)
            // inside Later.
            Grid(new[] { "count", "item", "flag", "buy", "chest" }, 1,
                k => k == "count" ? Loc.Tr("Einmal benutzen und zählen (z. B. Glocke läuten)", "Use once and count (e.g. ring a bell)") : k == "chest" ? Loc.Tr("Truhe: einmal öffnen, Beute fällt heraus", "Chest: open once, loot drops out") : k == "item" ? Loc.Tr("Mit Gegenstand benutzen (z. B. Schlüssel)", "Use with an item (e.g. key)") : k == "buy" ? Loc.Tr("Kauftheke: Gegenstand für Geld", "Buy counter: an item for money") : Loc.Tr("Schalter: Merker setzen", "Switch: set a flag"),
                _ => false,
                k => Later(() => { p.Interact = InteractPreset(k); Change(false); }));
            EndSection();
            return;
        }
        // Computed once here and used further down to decide whether the toggle for the game's own
        // action appears.
        bool vanillaPrefab = PrefabCatalog.TryGet(p.Prefab, out var gp) && gp != null && InVanillaInteractive(gp);
        var name = TextRow(Loc.Tr("Name", "Name"), It.Name ?? "", "it_name");
        // An emptied name is stored as null so the block's own name is used, as the hint below
        // says. Text-only edits pass rebuild: false.
        if (name != (It.Name ?? "")) { It.Name = name.Length > 0 ? name : null; Change(false, rebuild: false, structStats: false); }
        var nameEn = TextRow(Loc.Tr("… englisch", "… English"), It.NameEn ?? "", "it_nameen");
        if (nameEn != (It.NameEn ?? "")) { It.NameEn = nameEn.Length > 0 ? nameEn : null; Change(false, rebuild: false, structStats: false); }
        Muted(Loc.Tr("Steht groß über der E-Anzeige, z. B. „Turm links“. Leer = Name des Bausteins.",
            "Shown large above the E prompt, e.g. “left tower”. Empty = the block's name."));
        var text = TextRow(Loc.Tr("Text bei E", "Text at E"), It.Text ?? "", "it_text");
        // Unlike the other text fields, Text is stored exactly as typed, so clearing it leaves an
        // empty string instead of null.
        if (text != (It.Text ?? "")) { It.Text = text; Change(false, rebuild: false, structStats: false); }
        var textEn = TextRow(Loc.Tr("… englisch", "… English"), It.TextEn ?? "", "it_texten");
        if (textEn != (It.TextEn ?? "")) { It.TextEn = textEn.Length > 0 ? textEn : null; Change(false, rebuild: false, structStats: false); }
        // Bedingung „Nur wenn“ und Aktionen mit Auswahl.
        DlgCondition(Loc.Tr("Nur wenn", "Only if"), It.If, "it", v => { It.If = v; Change(false); });
        // The setter lambda lets DlgActions replace the list; DlgWorldActionKinds limits which
        // action kinds can be picked.
        DlgActions(It.Actions, nv => It.Actions = nv, "it", DlgWorldActionKinds);
        // Kauftheke: Preis — der Host zieht das Geld ab, erst dann laufen die Aktionen.
        {
            // A missing price counts as 0, which means "not a counter".
            var price = It.Price ?? 0;
            var pval = Slider(Loc.Tr("Preis (Kauftheke)", "Price (buy counter)"), price, 0f, 6000f, "$");
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("0 = keine Theke. Mit Preis zieht der Host das Geld ab, erst dann laufen die Aktionen (z. B. give:Name). Geld gibt es in Spielmodi mit „Geld“ (Sprengsatz, Bergungsmission; sonst unter Karte › Spielmodus einschalten) – ohne Geld ist die Theke kostenlos.",
                "0 = not a counter. With a price the host deducts the money first, then the actions run (e.g. give:Name). Money exists in game modes with “money” (bomb defusal, hostage rescue; otherwise turn it on under Map › Game mode) – without money the counter is free."));
            // Snaps to steps of 50. A slider value of 1234 gives 24.68, which rounds to 25 and so
            // 1250. Mathf.RoundToInt rounds halves to even, so 1225 gives 24.5, then 24 and so
            // 1200.
            var pr = Mathf.RoundToInt(pval / 50f) * 50;
            // A snapped price of 0 is stored as null, which removes the counter.
            if (pr != price) { It.Price = pr > 0 ? pr : (int?)null; Change(false, false, false); }
        }
        var once = It.Once ?? false;
        var onceV = Toggle(Loc.Tr("Nur einmal je Runde", "Only once per round"), once,
            Loc.Tr("Danach verschwindet die E-Anzeige für alle Spieler.",
                "After that the E prompt disappears for all players."));
        // Only true is stored; switching the toggle off writes null instead of false.
        if (onceV != once) { It.Once = onceV ? true : (bool?)null; Change(false, false, false); }
        // Animation beim Benutzen, wenn der Baustein Clips mitbringt.
        if (PrefabCatalog.TryGet(p.Prefab, out var iprefab2)
            && iprefab2 != null && iprefab2.GetComponentInChildren<Animation>(true) is var ianim && ianim != null
            && ianim.GetClipCount() > 0)
        {
            // The leading empty entry stands for "no animation".
            var iclips = new List<string> { "" };
            // Enumerating an Animation yields its AnimationState entries; states without a clip
            // are skipped.
            foreach (AnimationState st in ianim) if (st?.clip != null) iclips.Add(st.name);
            // The stored Anim is resolved to a clip name, and a null result selects the "none"
            // row.
            var curClip = ForgeInteract.FindClip(ianim, It.Anim) ?? "";
            WoChoiceRow(Loc.Tr("Animation beim Benutzen", "Animation on use"), iclips.ToArray(), x => x.Length == 0 ? Loc.Tr("keine", "none") : x,
                x => x == curClip,
                x => { if (x.Length == 0) It.Anim = null; else if (!It.Anim?.StartsWith(":") ?? true) It.Anim = x; Change(false, false, false); });
            // The note uses the Once value read before this frame's toggle.
            Muted(once
                ? Loc.Tr("Spielt einmal und bleibt am Ende stehen – bei allen Spielern; neue Runde = wieder zu.",
                    "Plays once and holds the last frame – for all players; new round = closed again.")
                : Loc.Tr("Ohne „einmal je Runde“ spielt der Clip nur beim Benutzenden, bei jedem Benutzen neu.",
                    "Without “once per round” the clip only plays for the user, every time."));
        }
        if (vanillaPrefab)
        {
            // Null and true both mean on; only false is ever stored.
            var both = It.Vanilla != false;
            var bothV = Toggle(Loc.Tr("Aktion des Spiels ausführen", "Run the game's action"), both,
                Loc.Tr("Der Baustein ist schon im Spiel interaktiv (z. B. Glocke leuchtet auf). An = das passiert zusätzlich zu deinen Aktionen; aus = nur deine Aktionen. Die Bedingung gilt immer auch für die Aktion des Spiels.",
                    "The block is already interactive in the game (e.g. the bell lights up). On = that happens in addition to your actions; off = only your actions. The condition always applies to the game's action too."));
            if (bothV != both) { It.Vanilla = bothV ? (bool?)null : false; Change(false, false, false); }
        }
        // Meldung danach.
        var say = TextRow(Loc.Tr("Meldung danach", "Message after"), It.Say ?? "", "it_say");
        if (say != (It.Say ?? "")) { It.Say = say.Length > 0 ? say : null; Change(false, rebuild: false, structStats: false); }
        // Gesperrt sichtbar: nur mit „Nur wenn“. Ohne eigene Einstellung an, sobald eine Sperrmeldung da ist.
        // An = Spieler sehen E schon vorher mit dem Hinweis, was fehlt; aus = unsichtbar, bis die Bedingung gilt.
        if (!string.IsNullOrEmpty(It.If))
        {
            // Without its own setting, showing while locked is on as soon as either deny message,
            // German or English, is non-blank.
            var showLockedDefault = !string.IsNullOrWhiteSpace(It.Deny) || !string.IsNullOrWhiteSpace(It.DenyEn);
            var sl = It.ShowLocked ?? showLockedDefault;
            var slV = Toggle(Loc.Tr("Auch zeigen, wenn noch gesperrt", "Show even while locked"), sl,
                Loc.Tr("An: Spieler sehen E schon vorher, mit Hinweis, was fehlt („braucht Seil“, „glocken 1/3“, „noch gesperrt“) – sie wissen, dass hier etwas ist. Aus: unsichtbar, bis die Bedingung gilt (Geheimnis).",
                    "On: players see E beforehand, with a hint what's missing (“needs rope”, “bells 1/3”, “locked”) – they know something is here. Off: invisible until the condition holds (secret)."));
            // Once the toggle is used, an explicit true or false is stored, and the default from
            // the deny texts no longer applies.
            if (slV != sl) { It.ShowLocked = slV; Change(false, rebuild: false, structStats: false); }
            // The deny field only appears while locked props are shown. DenyEn has no field here
            // but still affects the default above.
            if (slV)
            {
                // Extra-Meldung bei gesperrtem Drücken; leer = den automatisch generierten Hinweis zeigen.
                var deny = TextRow(Loc.Tr("Meldung bei E", "Message at E"), It.Deny ?? "", "it_deny");
                if (deny != (It.Deny ?? "")) { It.Deny = deny.Length > 0 ? deny : null; Change(false, rebuild: false, structStats: false); }
                Muted(Loc.Tr("Gesperrt zeigt E den Hinweis, was fehlt; Drücken zeigt diese Meldung (leer = den Hinweis). Die Aktion – auch die des Spiels – bleibt gesperrt.",
                    "While locked, E shows a hint what's missing; pressing shows this message (empty = the hint). The action – the game's too – stays locked."));
            }
        }
        {
            // Alles, was der Spieler sieht, in einer Zeile: Bedingung → Aktionen → Einmal.
            var parts = new List<string>();
            // The summary reads the current If and Actions, but the once flag from before this
            // frame's toggle.
            if (!string.IsNullOrEmpty(It.If)) parts.Add(Loc.Tr("nur wenn ", "only if ") + DlgCondText(It.If));
            if (It.Actions != null && It.Actions.Count > 0) parts.Add(string.Join(", ", System.Linq.Enumerable.Select(It.Actions, DlgActionText)));
            if (once) parts.Add(Loc.Tr("einmal je Runde", "once per round"));
            Muted("→ " + (parts.Count > 0 ? string.Join(" · ", parts) : Loc.Tr("noch nichts", "nothing yet")));
        }
        // Hinweis: Sichtfläche fehlt (E erscheint nie, sichtbar aber nicht treffbar).
        if (PrefabCatalog.TryGet(p.Prefab, out var iipref) && iipref != null && iipref.GetComponentInChildren<Collider>(true) == null)
            Callout(Loc.Tr("Dieser Baustein hat keinen Kollider – der Blick trifft ihn nicht, E erscheint nie.",
                "This block has no collider – the view never hits it, E never shows."), CalloutKind.Warn);
        Hint(Loc.Tr("Zähler: „Zähler +1“ als Aktion, und woanders „Nur sichtbar, wenn …“ count:glocken>=3 – dann erscheint etwas erst, wenn drei Glocken geläutet sind. Gespräche fragen das mit „Zähler mindestens …“ ab.",
            "Counters: “counter +1” as an action, and elsewhere “Only visible when …” count:bells>=3 – then something only appears once three bells were rung. Conversations check it with “counter at least …”."));
        // Removal goes through Later and calls Change() with its defaults, unlike the lighter
        // calls above.
        if (Button(Loc.Tr("Interaktion entfernen", "Remove interaction"), Btn.Danger, IconId.Trash, null, 28)) Later(() => { p.Interact = null; Change(); });
        EndSection();
    }

    /// Beim Aufheben eines Gegenstands: Bedingung, Aktionen (führt der Host aus) und Meldungen.
    private void DrawPickup(PropSpec p)
    {
        // Shares the Interact slot and the "interact" section key with DrawInteract; only the
        // panel and the allowed actions differ.
        var it = p.Interact;
        if (!BeginSection("interact", Loc.Tr("Beim Aufheben", "On pickup"),
            it != null ? string.Join(", ", System.Linq.Enumerable.Select(it.Actions ?? new List<string>(), DlgActionText)) : Loc.Tr("nichts", "nothing"), it != null, IconId.Sparkle)) return;
        if (it == null)
        {
            Muted(Loc.Tr("Hebt ein Spieler diesen Gegenstand auf, passiert etwas: ein Merker wird gesetzt („Fackel gefunden“), ein Zähler zählt hoch … Mit Bedingung lässt er sich erst aufheben, wenn sie gilt.",
                "When a player picks up this item, something happens: a flag is set (“torch found”), a counter counts up … With a condition it can only be picked up once it holds."));
            Grid(new[] { "flag", "count" }, 1,
                k => k == "flag" ? Loc.Tr("Aufheben merkt sich etwas", "Pickup remembers something") : Loc.Tr("Aufheben zählt hoch (z. B. Fundstücke)", "Pickup counts up (e.g. collectibles)"),
                _ => false, k => Later(() => {
                    // Both presets set Once to true and leave Text null. One sets the flag
                    // "gefunden"; the other adds to the counter "fundstuecke" and also sets a Say
                    // message.
                    p.Interact = k == "flag" ? new InteractSpec { Text = null, Once = true, Actions = new List<string> { "flag:gefunden" } }
                                             : new InteractSpec { Text = null, Once = true, Actions = new List<string> { "add:fundstuecke" }, Say = Loc.Tr("Fundstück gefunden!", "Collectible found!") };
                    Change(false, false, false);
                }));
            EndSection();
            return;
        }
        // Unlike DrawInteract, condition edits here pass false for all three Change arguments.
        DlgCondition(Loc.Tr("Nur aufhebbar wenn", "Only pickable if"), it.If, "pk", v => { it.If = v; Change(false, false, false); });
        // A null list coming back from DlgActions is replaced with an empty one, so later reads of
        // Actions never see null. DlgPickupActionKinds limits the choice to the kinds the hint
        // below lists.
        DlgActions(it.Actions, v => it.Actions = v ?? new List<string>(), "pk", DlgPickupActionKinds);
        var pkOnce = it.Once ?? false;
        var pkOnceV = Toggle(Loc.Tr("Nur einmal je Runde", "Only once per round"), pkOnce,
            Loc.Tr("Wird der Gegenstand später erneut aufgehoben (fallen gelassen, wieder genommen), passiert nichts mehr.",
                "If the item is picked up again later (dropped, taken again), nothing happens anymore."));
        // As with interactions, only true is stored and off becomes null.
        if (pkOnceV != pkOnce) { it.Once = pkOnceV ? true : (bool?)null; Change(false, false, false); }
        var pkSay = TextRow(Loc.Tr("Meldung danach", "Message after"), it.Say ?? "", "pk_say");
        if (pkSay != (it.Say ?? "")) { it.Say = pkSay.Length > 0 ? pkSay : null; Change(false, rebuild: false, structStats: false); }
        // The deny message only makes sense with a condition, so the row is hidden without one.
        if (!string.IsNullOrEmpty(it.If))
        {
            var pkDeny = TextRow(Loc.Tr("Sonst Meldung", "Otherwise message"), it.Deny ?? "", "pk_deny");
            if (pkDeny != (it.Deny ?? "")) { it.Deny = pkDeny.Length > 0 ? pkDeny : null; Change(false, rebuild: false, structStats: false); }
            Muted(Loc.Tr("Gilt die Bedingung nicht, bleibt der Gegenstand liegen (wie bei vollem Inventar) und der Spieler sieht diese Meldung – leer = den Hinweis, was fehlt.",
                "If the condition doesn't hold, the item stays on the ground (like with a full inventory) and the player sees this message – empty = the hint what's missing."));
        }
        Hint(Loc.Tr("Der Host führt die Aktionen aus – darum gehen hier nur Merker, Zähler, Gegenstand geben und Wellen.",
            "The host runs the actions – so only flags, counters, giving items and waves work here."));
        // Removal uses the light Change(false, false, false), unlike the full Change() in
        // DrawInteract.
        if (Button(Loc.Tr("Entfernen", "Remove"), Btn.Danger, IconId.Trash, null, 28)) Later(() => { p.Interact = null; Change(false, false, false); });
        EndSection();
    }

    /// Wasser / Lava: Form, Größe und Werte darin; darunter der bewegte Pegel.
    private void DrawLiquid(HazardSpec h)
    {
        // Only the exact type "lava" counts as lava; any other type is drawn as water.
        var lava = h.Type == "lava";
        // ??= attaches a new LiquidSpec to the hazard, so just opening this panel creates one even
        // without any edit.
        var L = h.Liquid ??= new LiquidSpec();
        var sphere = L.Sphere == true;
        // Radius is half of Size[0], falling back to 40 and so 20 m, and never below 0.5. Size[0]
        // = 0.6 gives 0.3, which is raised to 0.5.
        var radius = Mathf.Max(0.5f, (h.Size is { Length: > 0 } ? h.Size[0] : 40f) * 0.5f);
        if (BeginSection("hazard.liquid", lava ? Loc.Tr("Lava", "Lava") : Loc.Tr("Wasser", "Water"), sphere ? $"R {radius:0} m" : InSizeSummary(h.Size),
            true, lava ? IconId.Flame : IconId.Wave))
        {
            // The selected test parses as (k == "sphere") == sphere, so "box" is highlighted while
            // sphere is false.
            Grid(new[] { "box", "sphere" }, 2, k => k == "box" ? Loc.Tr("Becken", "Pool") : Loc.Tr("Kugel (Planet)", "Sphere (planet)"),
                k => k == "sphere" == sphere,
                k => Later(() => {
                    var want = k == "sphere";
                    // Checked again against L.Sphere inside the deferred callback, so choosing the
                    // current shape changes nothing.
                    if (want == (L.Sphere == true)) return;
                    // Umschalten erhält den Durchmesser und passt die Abmessungen an die Form an
                    // (Kugel: drei gleiche Werte).
                    var dm = (h.Size != null && h.Size.Length >= 3) ? Mathf.Max(h.Size[0], h.Size[2]) : 40f;
                    // Only true is stored; a box writes null.
                    L.Sphere = want ? true : (bool?)null;
                    h.Size = want ? new[] { dm, dm, dm } : new[] { dm, Mathf.Min(dm, 12f), dm };
                    Change(true, false, true);
                }));
            if (sphere) DrawLiquidSphere(h, L, lava, radius);
            else InSize3(Loc.Tr("Größe", "Size"), h.Size, "lsz", v => { h.Size = new[] { Mathf.Clamp(v[0], 1f, 4000f), Mathf.Clamp(v[1], 0.5f, 2000f), Mathf.Clamp(v[2], 1f, 4000f) }; Change(true, false, true); });
            if (!sphere)
                Muted(lava
                    ? Loc.Tr("Die Oberkante ist die Lava-Oberfläche. Wer sie berührt, wird hochgeschleudert und verbrennt; darüber wird es heiß.",
                        "The top is the lava surface. Touching it throws you up and burns; above it gets hot.")
                    : Loc.Tr("Die Oberkante ist die Wasseroberfläche. Man schwimmt (Leertaste hoch, Strg runter), unter Wasser sinkt die Luft – Luftblasen füllen sie auf. Kein Fallschaden beim Eintauchen.",
                        "The top is the water surface. You swim (Space up, Ctrl down); under water your air runs out – air bubbles refill it. No fall damage when diving in."));
            // „Ohne Angabe“ = nichts gesetzt: es gilt der Standard (1,5 m / 18 m).
            var vis = L.Visibility ?? (lava ? 1.5f : 18f);
            var visV = Slider(Loc.Tr("Sichtweite darin", "Visibility inside"), vis, 0.5f, 100f, "m");
            // Stored values are rounded to half metres: 7.3 becomes 14.6, then 15, then 7.5. After
            // any move the value is stored even if it equals the default.
            if (!Mathf.Approximately(visV, L.Visibility ?? (lava ? 1.5f : 18f))) { L.Visibility = Mathf.Round(visV * 2f) / 2f; Change(true, false, true); }
            if (!lava)
            {
                var oxy = Slider(Loc.Tr("Luft unter Wasser", "Air under water"), L.Oxygen ?? 25f, 0f, 120f, "s");
                // Air is stored in whole seconds; the note below treats 0 as unlimited.
                if (!Mathf.Approximately(oxy, L.Oxygen ?? 25f)) { L.Oxygen = Mathf.Round(oxy); Change(true, false, true); }
                Muted((L.Oxygen ?? 25f) <= 0f ? Loc.Tr("0 = unbegrenzt Luft.", "0 = unlimited air.") : Loc.Tr("Danach: Verletzung je Sekunde, bis man ertrinkt.", "After that: injury every second until you drown."));
                var drown = Slider(Loc.Tr("Ertrinken (Verletzung/s)", "Drowning (injury/s)"), L.Drown ?? 0.08f, 0.01f, 0.5f, "");
                // Drown, Swim, Heat and Damage are all rounded to two decimals before storing.
                if (!Mathf.Approximately(drown, L.Drown ?? 0.08f)) { L.Drown = Mathf.Round(drown * 100f) / 100f; Change(true, false, true); }
                var swim = Slider(Loc.Tr("Schwimmtempo", "Swim speed"), L.Swim ?? 0.7f, 0.2f, 1.2f, "×");
                if (!Mathf.Approximately(swim, L.Swim ?? 0.7f)) { L.Swim = Mathf.Round(swim * 100f) / 100f; Change(true, false, true); }
                // Cooling settings are drawn for water only.
                DrawCool(L);
            }
            else
            {
                var heat = Slider(Loc.Tr("Hitze darüber (je s)", "Heat above (per s)"), L.Heat ?? 0.06f, 0f, 0.5f, "");
                if (!Mathf.Approximately(heat, L.Heat ?? 0.06f)) { L.Heat = Mathf.Round(heat * 100f) / 100f; Change(true, false, true); }
                var dmg = Slider(Loc.Tr("Schaden bei Berührung", "Damage on contact"), L.Damage ?? 0.25f, 0f, 1f, "");
                if (!Mathf.Approximately(dmg, L.Damage ?? 0.25f)) { L.Damage = Mathf.Round(dmg * 100f) / 100f; Change(true, false, true); }
            }
            EndSection();
        }
        // Pegelanstieg: der Pegel steigt einmal oder geht als Ebbe & Flut auf und ab.
        string RiseDesc(RiseSpec rs) => rs == null ? Loc.Tr("steht", "still")
            : rs.Tide == true ? Loc.Tr("Ebbe & Flut", "Tide") + $" ±{Mathf.Abs(rs.Height):0} m / {rs.Seconds:0} s"
            : $"+{rs.Height:0} m / {rs.Seconds:0} s";
        // The rise section is drawn whether or not the liquid section above is open, because its
        // BeginSection is separate.
        if (BeginSection("hazard.rise", Loc.Tr("Pegel bewegt sich", "Moving level"), RiseDesc(L.Rise),
            L.Rise != null, IconId.Move))
        {
            // An empty string means no rise. A non-null Rise whose Tide is not true counts as
            // "rise".
            var rmode = L.Rise == null ? "" : (L.Rise.Tide == true ? "tide" : "rise");
            Grid(new[] { "", "rise", "tide" }, 3,
                k => k == "" ? Loc.Tr("Steht", "Still") : k == "rise" ? Loc.Tr("Steigt einmal", "Rises once") : Loc.Tr("Ebbe & Flut", "Tide"),
                k => k == rmode,
                k => Later(() => {
                    if (k == "") L.Rise = null;
                    else
                    {
                        // Switching between rise and tide keeps the existing RiseSpec. Only a new
                        // spec gets defaults: 6 m over 30 s for a tide, the RiseSpec defaults
                        // otherwise.
                        L.Rise ??= k == "tide" ? new RiseSpec { Height = 6f, Seconds = 30f } : new RiseSpec();
                        L.Rise.Tide = k == "tide" ? true : (bool?)null;
                        // Hold applies only to tides, so it is cleared when switching to a single
                        // rise.
                        if (k != "tide") L.Rise.Hold = null;
                    }
                    Change(true, false, true);
                }));
            Muted(rmode == "tide"
                ? Loc.Tr("Der Pegel steigt, hält oben, sinkt zurück, hält unten – immer wieder, an den Wendepunkten sanft. Bei allen Spielern gleich.",
                    "The level rises, holds at the top, sinks back, holds at the bottom – again and again, smooth at the turning points. The same for all players.")
                : Loc.Tr("Der Pegel steigt mit der Zeit und bleibt oben – bei allen Spielern gleich.",
                    "The level rises over time and stays up – the same for all players."));
            if (L.Rise != null)
            {
                // Height is stored in whole metres within -100 to 400.
                var height = Slider(Loc.Tr("Um", "By"), L.Rise.Height, -100f, 400f, "m");
                if (!Mathf.Approximately(height, L.Rise.Height)) { L.Rise.Height = Mathf.Round(height); Change(true, false, true); }
                var secs = Slider(rmode == "tide" ? Loc.Tr("Steigen/Sinken je", "Rise/fall each") : Loc.Tr("In", "Over"), L.Rise.Seconds, 1f, 1200f, "s");
                if (!Mathf.Approximately(secs, L.Rise.Seconds)) { L.Rise.Seconds = Mathf.Round(secs); Change(true, false, true); }
                if (rmode == "tide")
                {
                    var hold = Slider(Loc.Tr("Halten oben/unten", "Hold top/bottom"), L.Rise.Hold ?? 0f, 0f, 600f, "s");
                    // A hold of 0 seconds is stored as null.
                    if (!Mathf.Approximately(hold, L.Rise.Hold ?? 0f)) { L.Rise.Hold = Mathf.Round(hold) > 0 ? Mathf.Round(hold) : (float?)null; Change(true, false, true); }
                    // One cycle is rise, hold, fall and hold: with 30 s and a 10 s hold that is
                    // 2·30 + 2·10 = 80 s.
                    Muted(Loc.Tr($"Ein ganzer Gezeiten-Umlauf dauert {2f * L.Rise.Seconds + 2f * (L.Rise.Hold ?? 0f):0} s.",
                        $"One full tide cycle takes {2f * L.Rise.Seconds + 2f * (L.Rise.Hold ?? 0f):0} s."));
                }
                var delay = Slider(Loc.Tr("Ab", "After"), L.Rise.Delay, 0f, 1200f, "s");
                if (!Mathf.Approximately(delay, L.Rise.Delay)) { L.Rise.Delay = Mathf.Round(delay); Change(true, false, true); }
                // Merker-Uhr: wann der Pegel loslegt – Rundenstart, Parcours-Start oder ein Merker.
                string clockKind = string.IsNullOrEmpty(L.Rise.Clock) ? "" : L.Rise.Clock == "course" ? "course" : "flag";
                Grid(new[] { "", "course", "flag" }, 3,
                    k => k == "" ? Loc.Tr("Rundenstart", "Round start") : k == "course" ? Loc.Tr("Parcours-Start", "Course start") : Loc.Tr("Merker", "Flag"),
                    k => k == clockKind,
                    k => Later(() => { L.Rise.Clock = k == "" ? null : k == "course" ? "course" : "flag:"; Change(true, false, true); }));
                if (clockKind == "flag")
                {
                    // The "flag:" prefix is stripped for the flag field; a value without it is
                    // passed on whole.
                    var flag = L.Rise.Clock.StartsWith("flag:", System.StringComparison.Ordinal) ? L.Rise.Clock.Substring(5) : L.Rise.Clock;
                    // Picking a flag always rewrites Clock with the "flag:" prefix.
                    DlgFlagField(flag, "riseflag", v => { L.Rise.Clock = "flag:" + v; Change(true, false, true); }, "");
                    Muted(Loc.Tr("Steigt erst, wenn der Merker gesetzt ist (Gespräch, Interaktion, Auslöser) – z. B. nach der dritten Glocke: count:glocken>=3 ins Feld unten.",
                        "Only rises once the flag is set (conversation, interaction, trigger) – e.g. after the third bell: count:bells>=3."));
                    var clock = TextRow(Loc.Tr("Uhr", "Clock"), L.Rise.Clock ?? "", "riseclock");
                    // The raw row allows any clock text, such as a count condition. Clearing it
                    // stores null, which means round start.
                    if (clock != (L.Rise.Clock ?? "")) { L.Rise.Clock = clock.Length > 0 ? clock : null; Change(true, false, true); }
                }
                Hint(Loc.Tr("Im Editor steht der Pegel auf der Grundhöhe – ausprobieren mit P.",
                    "In the editor the level stays at its base height – try it with P."));
            }
            EndSection();
        }
    }
}
