/*
 * Provides the item editor part of the workshop panel, and fills new item definitions from a game
 * item's components. StartItemEditor resets all per-item editor fields, then either clones an
 * existing entry's definition or builds a new consumable. A new item can be seeded by
 * ApplyTemplate, which reads a game prefab's components into use settings and, through
 * ApplyTemplateAbilities, into movement abilities and the way the item is worn. DrawItemEditor
 * lays out a preview and grip panel on the left and a column of numbered steps on the right, each
 * step returning its height so the next one stacks below it. Row helpers such as PlacedLook and
 * DirRow edit an ability in place and return the vertical space they used. Two bridge methods let
 * outside code open the editor by id or render an entry's images.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Build.Items;
using UnityEngine;

namespace LorviNex.Airport
{
    // Item workshop: the Items section, the general item editor (model, effect, grip, look, publishing).
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        // Placed pose: how it stands in the level, plus its size then (never when held).
        private float PlacedLook(float x, float y, float w, AbilityDef a, ItemDef d)
        {
            // The start y is kept so the method can return the height it consumed rather than an
            // absolute position, which is how callers stack rows.
            float y0 = y;
            Caps(new Rect(x, y, w, 16), Loc.Tr("Aufgestellt", "Placed"), null);
            y += 22f;
            // When editing a saved entry its stored model is used; otherwise EditorModelFile gives
            // the model currently chosen in the editor, which may still be null.
            string model = _ieEntry != null ? _ieEntry.Def.Model : EditorModelFile;
            // A game model whose prefab name starts with ScoutCannon gets only a note and no
            // rotation or size controls, because placed it shows the game's own cannon; that
            // branch returns 22 + 26 = 48 pixels.
            if (GameModels.Is(model) && GameModels.Prefab(model).StartsWith("ScoutCannon", StringComparison.Ordinal))
            {
                Label(new Rect(x, y, w, 20), Loc.Tr("Aussehen der Spiel-Kanone – aufgestellt steht die echte Scout-Kanone.",
                    "Look of the game's cannon – placed, the real Scout Cannon stands."),
                    St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft, true, false));
                return (y + 26f) - y0;
            }
            // Four buttons share the width with three 10-pixel gaps between them, e.g. w = 430
            // gives bw = (430 - 30) / 4 = 100.
            float bw = (w - 30f) / 4f;
            // A missing PlaceRot is treated as zero on all axes, and rot is read once before the
            // buttons, so the hint below shows the rotation as it was at the start of this draw.
            float[] rot = a.PlaceRot ?? new float[] { 0f, 0f, 0f };
            // Each button assigns a fresh three-element array that turns one axis by 90 degrees;
            // the modulo wraps the angle, e.g. 270 + 90 gives 0.
            if (Button(new Rect(x, y, bw, 30), Loc.Tr("↻ X 90°", "↻ X 90°"), Btn.Ghost, Icon.Rotate, true, 12))
                a.PlaceRot = new[] { (rot[0] + 90f) % 360f, rot[1], rot[2] };
            if (Button(new Rect(x + bw + 10f, y, bw, 30), Loc.Tr("↻ Y 90°", "↻ Y 90°"), Btn.Ghost, Icon.Rotate, true, 12))
                a.PlaceRot = new[] { rot[0], (rot[1] + 90f) % 360f, rot[2] };
            if (Button(new Rect(x + 2 * (bw + 10f), y, bw, 30), Loc.Tr("↻ Z 90°", "↻ Z 90°"), Btn.Ghost, Icon.Rotate, true, 12))
                a.PlaceRot = new[] { rot[0], rot[1], (rot[2] + 90f) % 360f };
            // Reset stores null, which the line that fills rot above reads back as 0/0/0.
            if (Button(new Rect(x + 3 * (bw + 10f), y, bw, 30), Loc.Tr("Zurück", "Reset"), Btn.Ghost, Icon.Cross, a.PlaceRot != null, 12))
                a.PlaceRot = null;
            y += 38f;
            // SliderRow edits PlaceScale by reference within 0.3 to 3 and returns its own row
            // height; the label shows one decimal, e.g. ×1.5.
            y += SliderRow(x, y, w, Loc.Tr("Größe aufgestellt", "Placed size"), ref a.PlaceScale, 0.3f, 3f, "ie_plsc",
                v => $"×{v:0.0}");
            string hint = Loc.Tr($"Die Vorderseite des Modells (+Z, die Mündung in der Hand) zeigt aus dem Rohr, Größe wie die Scout-Kanone. Drehung jetzt {rot[0]:0}° / {rot[1]:0}° / {rot[2]:0}°.",
                $"The model's front (+Z, the muzzle in hand) points out of the barrel, sized like the Scout Cannon. Rotation now {rot[0]:0}° / {rot[1]:0}° / {rot[2]:0}°.");
            GUIStyle hp = St(F.Body, 11, Ws.Muted, TextAnchor.UpperLeft, true, false);
            // The hint is measured at width w so the wrapped text fits its label and the returned
            // height includes every wrapped line.
            float hh = Height(hp, hint, w);
            Label(new Rect(x, y, w, hh), hint, hp);
            return (y + hh + 6f) - y0;
        }

        /// <summary>
        /// Direction picker: a segmented control over AbilityDef.Dirs, labelled through
        /// AbilityDef.DirName, always taking 40 pixels (34 for the control plus 6 spacing).
        /// </summary>
        private float DirRow(float x, float y, float w, AbilityDef a)
        {
            Label(new Rect(x, y, w * 0.34f, 34), Loc.Tr("Richtung", "Direction"), St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft));
            string[] dirs = AbilityDef.Dirs;
            // If a.Dir is not one of Dirs, IndexOf yields -1 and no segment is marked as current.
            int i = Segmented(new Rect(x + w * 0.36f, y, w * 0.64f, 34), dirs.Select(AbilityDef.DirName).ToList(), Array.IndexOf(dirs, a.Dir));
            // A negative index leaves Dir unchanged; only a real segment index writes back.
            if (i >= 0) a.Dir = dirs[i];
            return 40f;
        }

        // One plain line on what the base type needs and what makes this effect go.
        private static string TriggerHint(AbilityDef a, ItemDef d)
        {
            // Worn items are checked first: the first matching rule returns, so a worn thrust or
            // launch item gets the back-specific note and never the trigger texts below.
            if (d.Wear != "none")
            {
                if (a.Do == "thrust") return Loc.Tr("Auf dem Rücken: Sprungtaste halten wie beim Spiel-Jetpack (der Auslöser hier gilt nur in der Hand).",
                    "On the back: hold jump like the game's jetpack (the trigger here only applies in hand).");
                if (a.Do == "launch") return Loc.Tr("Abschüsse gehen nur, solange man es in der Hand hält.", "Launches only work while it's held in hand.");
            }
            // The trigger kind in a.On is checked next, and jump additionally splits on OneShot
            // into double jump versus holding jump.
            if (a.On == "charge") return Loc.Tr("Linksklick halten lädt auf, loslassen schießt ab – voll aufgeladen sofort.",
                "Hold left click to charge, release to launch – fires at once when full.");
            if (a.On == "jump")
            {
                if (a.OneShot) return Loc.Tr("Springen, dann in der Luft nochmal die Sprungtaste – ein Doppelsprung.",
                    "Jump, then press jump again in the air – a double jump.");
                return Loc.Tr("Springen und die Sprungtaste halten – wie das Jetpack des Spiels.",
                    "Jump and keep holding jump – like the game’s jetpack.");
            }
            if (a.On == "air") return Loc.Tr("Wirkt von selbst, sobald man mit dem Item in der Hand springt oder fällt.",
                "Works by itself as soon as you jump or fall with the item in hand.");
            if (a.On == "placed") return Loc.Tr("Klick halten stellt es auf wie die Scout-Kanone (Vorschau, Mausrad dreht das Rohr). Dann hineinstellen, Lunte mit E anzünden – nach der Lunte fliegt, wer drin steht. Aufgestellt sieht man dein Modell; sie bleibt stehen und lässt sich wieder zünden.",
                "Hold click to place it like the Scout Cannon (preview, mouse wheel tilts the barrel). Then step in and light the fuse with E – after the fuse whoever is inside flies. Placed, it shows your model; it stays and can be lit again.");
            if (a.On == "back") return Loc.Tr("Auf dem Rücken (Allgemein › Rücken: Rakete). Mitspieler zünden die Lunte am Rücken (E halten), selbst mit G. Nach dem Flug ist der Rucksack verbraucht.",
                "On the back (General › back: rocket). Teammates light the fuse on your back (hold E), you yourself with G. After the flight the pack is used up.");
            if (a.On == "wall") return Loc.Tr("Wie der Kletterhaken des Spiels: vor einer Wand Linksklick halten – beim Klettern auch aus der Tasche (Klick oder Rechtsklick). Der gehämmerte Haken ist ein Griff für alle; jedes Item ist ein Haken. Andere Klick-Fähigkeiten gehen mit ihm nicht.",
                "Like the game's piton: hold left click facing a wall – while climbing also from a pocket (click or right click). The hammered piton is a handhold for everyone; each item is one piton. Other click abilities don't work with it.");
            // Thrown items split on Spawn: only "cloud" gives the cloud text, every other spawn
            // value gives the shelf text.
            if (a.On == "thrown") return a.Spawn == "cloud"
                ? Loc.Tr("Werfen (wie den Wolkenpilz): sobald es fällt, wird es zur Wolke zum Draufstellen. Das Item ist dann weg.",
                    "Throw it (like the cloud fungus): once it falls it turns into a cloud to stand on. The item is used up.")
                : Loc.Tr("Werfen (wie den Regalpilz): wo es aufschlägt, wächst es an der Fläche fest. Das Item ist dann weg.",
                    "Throw it (like the shelf shroom): where it hits, it grows onto the surface. The item is used up.");
            if (a.Do == "platform" && a.On == "jump") return Loc.Tr("Springen, dann in der Luft nochmal die Sprungtaste – unter den Füßen entsteht die Plattform, mit „Absprung“ springt man gleich von ihr ab.",
                "Jump, then press jump again in the air – the platform appears under your feet; with “jump-off” you leap off it right away.");
            // The rope, chain, grapple and platform text is assembled from an effect-specific
            // first sentence plus one shared sentence about a missing target or charges.
            if (a.Do == "rope" || a.Do == "chain" || a.Do == "grapple" || a.Do == "platform")
                return (a.Do == "grapple" ? Loc.Tr("Klick schießt den Haken auf den Punkt im Blick: an einer Wand zieht er dich hin, an einem Mitspieler ihn zu dir. ",
                    "Click shoots the hook at the point you look at: at a wall it pulls you there, at a teammate it pulls them to you. ")
                    : a.Do == "platform" ? Loc.Tr("Klick setzt sie an den Punkt im Blick (eine Wolke ohne Ziel frei in der Luft). ",
                    "Click places it at the point you look at (a cloud without a target floats in mid-air). ")
                    : Loc.Tr("Klick schießt auf den Punkt im Blick – wie das Spiel-Item, für alle kletterbar. ",
                    "Click shoots at the point you look at – like the game item, climbable for everyone. "))
                    + Loc.Tr("Ohne Ziel in Reichweite (oder ohne Ladung) verschwindet das Fadenkreuz und der Klick tut nichts.",
                    "Without a target in range (or without charges) the crosshair disappears and the click does nothing.");
            if (a.On == "tie") return Loc.Tr("Klick bindet es wie den Spiel-Ballon an einer Schnur über dem Kopf an – mit deinem Modell. Mehrere Ballons zählen zusammen; er platzt nach der eingestellten Zeit oder Höhe.",
                "Click ties it above your head on a string like the game's balloon – with your model. Several balloons add up; it pops after the set time or height.");
            if (a.On == "toggle" && (a.Do == "glide" || a.Do == "float")) return Loc.Tr("Klick spannt auf/zu. Modellteile mit „Open“/„Closed“ (oder „offen“/„zu“) im Namen klappen dabei um – der Spiel-Schirm hat sie schon.",
                "Click opens/closes. Model parts named “Open”/“Closed” (or “offen”/“zu”) switch with it – the game's umbrella has them already.");
            // Last rule: only when the ability uses the primary click and the item has a use other
            // than none or throw; if nothing matches at all, the hint is an empty string.
            if (a.UsesPrimary && d.UseKind != "none" && d.UseKind != "throw") return Loc.Tr("Der Linksklick löst auch die Wirkung aus (Schuss, Schlag …) – beides passiert zusammen.",
                "Left click also triggers the effect (shot, hit …) – both happen together.");
            return "";
        }

        /// <summary>
        /// Maps an ability kind to its icon; some kinds share one icon (thrust and rocket, rope and
        /// chain), and any unlisted kind falls back to the flag.
        /// </summary>
        private static Icon AbilityIcon(string kind)
        {
            switch (kind)
            {
                case "launch": return Icon.Target;
                case "thrust": return Icon.Flame;
                case "float": return Icon.ChevUp;
                case "glide": return Icon.Throw;
                case "rocket": return Icon.Flame;
                case "rope": return Icon.Link;
                case "chain": return Icon.Link;
                case "grapple": return Icon.Wrench;
                case "platform": return Icon.Layers;
                case "piton": return Icon.Mountain;
                default: return Icon.Flag;
            }
        }

        // Derives the movement abilities (and the way it is worn) from the components of the game's item.
        private static void ApplyTemplateAbilities(ItemDef d, GameObject go)
        {
            // One ability is offered per recognised component, so a prefab carrying several such
            // components yields several entries before CleanList is applied.
            var offer = new List<AbilityDef>();
            // Glider and Parasol are looked up in children as well, inactive ones included; every
            // later component is looked up on the root object only.
            Glider glider = go.GetComponentInChildren<Glider>(true);
            if (glider != null)
            {
                AbilityDef a = AbilityDef.FromPreset("glider");
                // Drag is mapped to a 0 to 1 brake as (1 - drag) / 0.2, e.g. extraYDrag 0.9 gives
                // 0.5; drag of 1 or more gives 0 and 0.8 or less gives 1.
                a.Brake = Mathf.Clamp01((1f - glider.extraYDrag) / 0.2f);
                a.SideBrake = Mathf.Clamp01((1f - glider.extraXZDrag) / 0.2f);
                a.Forward = glider.soarForwardForce;
                offer.Add(a.Clamped());
            }
            Parasol parasol = go.GetComponentInChildren<Parasol>(true);
            if (parasol != null)
            {
                AbilityDef a = AbilityDef.FromPreset("umbrella");
                a.Brake = Mathf.Clamp01((1f - parasol.extraYDrag) / 0.2f);
                a.SideBrake = Mathf.Clamp01((1f - parasol.extraXZDrag) / 0.2f);
                offer.Add(a.Clamped());
            }
            if (go.GetComponent<Balloon>() != null)
                offer.Add(AbilityDef.FromPreset("balloon"));
            // A parachute is recognised either by its component or by the Parachute tag.
            if (go.GetComponent<Peak.ParachuteItem>() != null || go.CompareTag("Parachute"))
                offer.Add(AbilityDef.FromPreset("parachute"));
            if (go.GetComponent<JetpackItem>() != null)
                offer.Add(AbilityDef.FromPreset("jetpack"));
            if (go.GetComponent<Rocketpack>() != null)
                offer.Add(AbilityDef.FromPreset("rocketpack"));
            // The Scout cannon needs both a Constructable component and the ScoutCannon name
            // prefix, matching the prefix check PlacedLook uses for game models.
            if (go.GetComponent<Constructable>() != null && go.name.StartsWith("ScoutCannon", StringComparison.Ordinal))
                offer.Add(AbilityDef.FromPreset("placedcannon"));
            if (go.GetComponent<Action_LaunchPlayer>() != null)
            {
                AbilityDef a = AbilityDef.FromPreset("cannon");
                a.Ragdoll = 0f;
                offer.Add(a);
            }
            Item gameItem = go.GetComponent<Item>();
            // Total uses come from the game item when positive, otherwise 1; the vine shooter and
            // rescue hook below both take this value.
            int uses = gameItem != null && gameItem.totalUses > 0 ? gameItem.totalUses : 1;
            RopeShooter ropeShooter = go.GetComponent<RopeShooter>();
            if (ropeShooter != null)
            {
                // The anti-rope variant is chosen when the anchor prefab's name contains "Anti" in
                // any letter case; a missing anchor prefab gives the normal rope cannon.
                AbilityDef a = AbilityDef.FromPreset(ropeShooter.ropeAnchorWithRopePref != null
                    && ropeShooter.ropeAnchorWithRopePref.name.IndexOf("Anti", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "antiropecannon" : "ropecannon");
                a.Range = ropeShooter.maxLength;
                // Rope length is taken at three quarters of the shooter's length, and uses are at
                // least 1 even if the start ammo is zero or negative.
                a.Length = ropeShooter.length * 0.75f;
                a.Uses = Mathf.Max(1, ropeShooter.startAmmo);
                offer.Add(a.Clamped());
            }
            RopeSpool spool = go.GetComponent<RopeSpool>();
            if (spool != null)
            {
                AbilityDef a = AbilityDef.FromPreset("ropespool");
                a.Anti = spool.isAntiRope;
                offer.Add(a.Clamped());
            }
            VineShooter vineShooter = go.GetComponent<VineShooter>();
            if (vineShooter != null)
            {
                AbilityDef a = AbilityDef.FromPreset("chain");
                a.Range = vineShooter.maxLength;
                a.Uses = uses;
                offer.Add(a.Clamped());
            }
            RescueHook rescueHook = go.GetComponent<RescueHook>();
            if (rescueHook != null)
            {
                AbilityDef a = AbilityDef.FromPreset("hook");
                a.Range = rescueHook.range;
                a.HookTime = rescueHook.maxWallHookTime;
                a.Uses = uses;
                offer.Add(a.Clamped());
            }
            if (go.GetComponent<ClimbingSpikeComponent>() != null)
            {
                AbilityDef a = AbilityDef.FromPreset("piton");
                // The piton's charge time copies the game item's primary use time when an Item
                // component exists; otherwise the preset value stays.
                if (gameItem != null) a.Charge = gameItem.usingTimePrimary;
                offer.Add(a.Clamped());
            }
            if (go.GetComponent<CloudFungus>() != null)
                offer.Add(AbilityDef.FromPreset("cloud"));
            ShelfShroom shroom = go.GetComponent<ShelfShroom>();
            if (shroom != null)
            {
                AbilityDef a = AbilityDef.FromPreset("shelf");
                // The shelf spawns the bounce variant only when the prefab created on break has
                // "Bounce" in its name; otherwise the preset's spawn stays.
                if (shroom.instantiateOnBreak != null
                    && shroom.instantiateOnBreak.name.IndexOf("Bounce", StringComparison.OrdinalIgnoreCase) >= 0)
                    a.Spawn = "bounce";
                offer.Add(a.Clamped());
            }

            // Packs (unless consumable) are worn on the back; pockets carry the game's slot count.
            Backpack backpack = go.GetComponent<Backpack>();
            // Consumables are never given a wear slot even if they carry a Backpack component; a
            // backpack type outside the four mapped ones sets Wear to none.
            if (backpack != null && d.UseKind != "consume")
            {
                d.Wear = backpack.backpackType == BackpackSlot.BackpackType.Jetpack ? "jetpack"
                    : backpack.backpackType == BackpackSlot.BackpackType.Backpack ? "backpack"
                    : backpack.backpackType == BackpackSlot.BackpackType.Fannypack ? "fannypack"
                    : backpack.backpackType == BackpackSlot.BackpackType.Rocketpack ? "rocketpack" : "none";
                // The pocket slot count is clamped to 1 through 4, e.g. 6 becomes 4; without
                // pockets Pack is cleared to null.
                d.Pack = d.HasPockets ? new PackDef { Slots = Mathf.Clamp(backpack.slotCount, 1, 4) } : null;
            }

            // Gliders and umbrellas held in hand keep the game's own hold pose.
            if ((glider != null || parasol != null) && d.Wear == "none")
                d.Hold = "game:" + go.name;
            // With nothing offered the existing Abilities and Category are left as they are,
            // though the wear, pack and hold changes above have already been applied.
            if (offer.Count == 0) return;

            d.Abilities = AbilityDef.CleanList(offer);
            // Only an item with no use is recategorised; consumables and other uses keep the
            // category set earlier.
            if (d.UseKind == "none") d.Category = "Bewegung";                     // a fitting, not a consumable
        }

        // Opens the general item editor (new, or editing an own/ imported item).
        private void StartItemEditor(WorkshopItems.Entry edit, WorkshopItems.Vanilla template, bool viewOnly = false)
        {
            // Does nothing at all when assets are not allowed, so no editor state is touched.
            if (!AssetsAllowed) return;
            // View-only needs an existing entry; a new item is always editable even if viewOnly is
            // passed.
            _viewOnly = viewOnly && edit != null;           // view-only keeps every control visible but inert
            // History is pushed only when coming from another page, so restarting the editor from
            // the item page does not stack extra history entries.
            if (_page != Page.ItemEdit) PushHistory();
            _section = Section.Items;
            _page = Page.ItemEdit;
            _map = null;
            _asset = null;
            _item = edit;
            _ieEntry = edit;
            _ieModel = null;
            _ieProjectile = null;
            _ieGameModel = null;
            _ieGameFilter = "";
            _ieModelSource = 0;
            _iePickProjectile = false;
            _iePickFilter = "";
            _ieOriginFrom = null;
            _ieTagsRaw = null;
            _gripTool = GripTool.None;
            _gripDrag = GripDrag.Look;
            _soundOpen = null;
            // Only the first three elements of _ieTurn are reset.
            Array.Clear(_ieTurn, 0, 3);
            if (edit != null)
            {
                // The working definition is the result of Clone on the entry's Def, and later
                // edits go to _ie.
                _ie = edit.Def.Clone();
                _iePickModel = false;  // shows the picked item's model directly
            }
            else
            {
                // A new item defaults to a consumable in the food and drink category with an empty
                // consume config; a template may overwrite all of these.
                _ie = new ItemDef
                {
                    Use = "consume", Category = "Essen & Trinken", ConsumeCfg = new ConsumeDef(),
                };
                _iePickModel = true;  // new: start with the model shelf
                if (template != null)
                {
                    ApplyTemplate(_ie, template);
                    // The game model is adopted only when the template names a prefab that
                    // GameModels knows; source 1 makes EditorModelFile resolve through
                    // _ieGameModel.
                    if (!string.IsNullOrEmpty(template.Prefab) && GameModels.Exists(template.Prefab))
                    {
                        // the copied item already comes with the game's own model: use it right away
                        _ieModelSource = 1;
                        _ieGameModel = template.Prefab;
                        _ie.Origin = AssetOrigin.ForGame();
                        _ie.Look = new ItemLook { AutoCenter = false };
                        // The template's label becomes the title only when no title was set, and a
                        // null label gives an empty title.
                        if (string.IsNullOrWhiteSpace(_ie.Title)) _ie.Title = template.Label ?? "";
                        _iePickModel = false;
                    }
                }
            }
            // After this line Origin is never null, whichever branch ran above.
            if (_ie.Origin == null) _ie.Origin = new AssetOrigin();
            _scroll = Vector2.zero;
            // Clearing keyboard control drops focus from any text field left over from the
            // previous page.
            GUIUtility.keyboardControl = 0;
        }

        // A game item as template: category, weight, use and abilities are taken from its components.
        private static void ApplyTemplate(ItemDef d, WorkshopItems.Vanilla v)
        {
            // Category is copied even when the prefab lookup fails, in which case the method
            // returns with nothing else changed.
            d.Category = v.Category;
            if (!global::LorviNex.Build.ItemCatalog.TryGet(v.Prefab, out GameObject go) || go == null) return;
            Item it = go.GetComponent<Item>();
            // Carry weight is clamped to 0 through 4, e.g. 7 becomes 4.
            if (it != null) d.Weight = Mathf.Clamp(it.carryWeight, 0, 4);

            // Consumables: statuses and hunger add up to one status block, extra stamina carries over,
            // afflictions become timed effects; dynamite becomes a throw, darts a ranged use.
            var status = new Dictionary<string, float>();
            foreach (Action_ModifyStatus ms in go.GetComponents<Action_ModifyStatus>())
            {
                // Only status types listed in StatusKeys are kept, and repeated actions on one
                // status add up, e.g. +0.1 and -0.05 give 0.05.
                string key = ms.statusType.ToString();
                if (ItemDef.StatusKeys.Contains(key))
                    status[key] = (status.TryGetValue(key, out float cur) ? cur : 0f) + ms.changeAmount;
            }
            foreach (Action_RestoreHunger rh in go.GetComponents<Action_RestoreHunger>())
                status["Hunger"] = (status.TryGetValue("Hunger", out float cur) ? cur : 0f) - rh.restorationAmount;
            var effects = new List<EffectDef>();
            foreach (Action_ApplyAffliction aa in go.GetComponents<Action_ApplyAffliction>())
                switch (aa.affliction)
                {
                    case Peak.Afflictions.Affliction_FasterBoi b:
                        effects.Add(new EffectDef { Type = "speed", Seconds = b.totalTime, Amount = b.moveSpeedMod });
                        break;
                    case Peak.Afflictions.Affliction_InfiniteStamina s:
                        effects.Add(new EffectDef { Type = "infiniteStamina", Seconds = s.totalTime, Amount = 1f });
                        break;
                    case Peak.Afflictions.Affliction_PoisonOverTime p:
                        effects.Add(new EffectDef { Type = "poison", Seconds = p.totalTime, Amount = p.statusPerSecond });
                        break;
                    case Peak.Afflictions.Affliction_LowGravity l:
                        effects.Add(new EffectDef { Type = "lowGravity", Seconds = l.totalTime, Amount = l.lowGravAmount });
                        break;
                    case Peak.Afflictions.Affliction_Invincibility i:
                        // Invincibility lasts at least 3 seconds even if the game affliction is
                        // shorter.
                        effects.Add(new EffectDef { Type = "invincible", Seconds = Mathf.Max(3f, i.totalTime), Amount = 1f });
                        break;
                }
            float stamina = go.GetComponents<Action_GiveExtraStamina>().Sum(a => a.amount);
            // The checks run in a fixed order: anything that changes status, gives effects or
            // gives stamina becomes a consumable first, then dynamite becomes a throw, then darts
            // a ranged use, and else the item has no use.
            if (status.Count > 0 || effects.Count > 0 || stamina > 0f)
            {
                // Without use feedback the animation defaults to Eat; anything other than Drink or
                // Heal maps to eat, and a use time that is not positive falls back to 1.2 seconds.
                string anim = go.GetComponent<ItemUseFeedback>()?.useAnimation ?? "Eat";
                d.Use = "consume";
                d.ConsumeCfg = new ConsumeDef
                {
                    Anim = anim == "Drink" ? "drink" : anim == "Heal" ? "heal" : "eat",
                    Time = it != null && it.usingTimePrimary > 0f ? it.usingTimePrimary : 1.2f,
                    Status = status, ExtraStamina = stamina, Effects = effects,
                }.Clamped();
            }
            else if (go.GetComponent<Dynamite>() != null)
            {
                d.Use = "throw";
                // Dynamite becomes an exploding throw with damage, knockback and fall all set to
                // zero.
                d.ThrowCfg = new ThrowDef { Explode = true, Damage = 0f, Knockback = 0f, Fall = 0f };
            }
            else if (go.GetComponent<Action_RaycastDart>() != null)
            {
                d.Use = "ranged";
                d.RangedCfg = new RangedDef { Projectile = "bolt", Shots = 1, Damage = 0.1f };
            }
            else d.Use = "none";
            // Abilities are derived last, after the use fields above have been filled.
            ApplyTemplateAbilities(d, go);
            // The description is always overwritten with a note naming the template's label.
            d.Description = Loc.Tr("Nach dem Vorbild von „" + v.Label + "“.", "Modelled after “" + v.Label + "”.");
        }

        // PeakPack bridge: open the editor and render images on demand
        internal void ItemEditorForBridge(string id)
        {
            // Opens the panel in its current mode if closed; an empty id starts a new item, and an
            // id that Find does not resolve is passed on as null.
            if (!_open) Open(_mode);
            StartItemEditor(string.IsNullOrEmpty(id) ? null : WorkshopItems.Find(id), null);
        }

        internal void RenderItemImagesForBridge(WorkshopItems.Entry e)
        {
            // A null entry is ignored.
            if (e != null) RenderItemImages(e, false);
        }

        // Model of the item in the editor (own library or game's), as file key for the viewer.
        private string EditorModelFile
            => _ieEntry != null ? _ieEntry.ModelFile
                : _ieModelSource == 1 ? (_ieGameModel == null ? null : GameModels.Key(_ieGameModel))
                : _ieModel?.File;

        // The item editor: model, effect, hold, look, record. View-only keeps every control visible but inert.
        private float DrawItemEditor(float x, float y, float w)
        {
            // If nothing has been started yet, the editor is started lazily for the currently
            // selected item.
            if (_ie == null) StartItemEditor(_item, null);
            // Input is locked for view-only just while drawing; the finally block clears the lock
            // even if drawing throws, so other pages are not left locked.
            _lockInput = _viewOnly;
            try { return DrawItemEditorCore(x, y, w); }
            finally { _lockInput = false; }
        }

        private float DrawItemEditorCore(float x, float y, float w)
        {
            ItemDef d = _ie;
            bool own = _ieEntry != null;
            Label(new Rect(x, y, w, 44), _viewOnly ? Loc.Tr("ITEM ANSEHEN", "VIEW ITEM")
                : own ? Loc.Tr("ITEM BEARBEITEN", "EDIT ITEM") : Loc.Tr("ITEM ERSTELLEN", "CREATE ITEM"),
                St(F.Title, 32, Ws.Text, TextAnchor.MiddleLeft));
            Label(new Rect(x, y + 44, w, 22), _viewOnly ? Loc.Tr("Nur ansehen – so ist „" + TerminalText.Esc(d.Title) + "“ eingestellt. Ändern kann nur, wer es veröffentlicht hat.",
                    "View only – this is how “" + TerminalText.Esc(d.Title) + "” is set up. Only whoever published it can change it.")
                : Loc.Tr("Modell wählen, Wirkung einstellen, Haltung prüfen, beschreiben – fertig. Im Editor kannst du es danach hinlegen oder in Truhen packen.",
                    "Pick a model, set the effect, check the grip, describe it – done. Then place it in the editor or put it into chests."),
                St(F.Body, 14, _viewOnly ? Ws.Accent : Ws.Muted, TextAnchor.MiddleLeft));
            y += 84f;
            // The left column is half the width clamped to 460 through 820, e.g. w = 1200 gives
            // 600 and a right column of 1200 - 600 - 28 = 572.
            float left = Mathf.Clamp(w * 0.5f, 460f, 820f);
            float right = w - left - 28f;

            // left column: the preview with the grip panel below it; right column: the steps
            float vy = y;
            // The preview is 72 percent as tall as it is wide, rounded, e.g. 600 wide gives 432.
            Rect viewer = new Rect(x, vy, left, Mathf.Round(left * 0.72f));
            _ieViewBottom = viewer.yMax;
            EditorViewerBlock(viewer, d);
            vy = viewer.yMax + 16f;
            vy += GripPanel(x, vy, left, d) + 16f;

            float cx = x + left + 28f;
            float ry = y;
            // Steps are stacked in a fixed order, each adding its returned height plus Gap to the
            // running y.
            ry += EditorStepModel(cx, ry, right) + Gap;
            ry += EditorStepUse(cx, ry, right, d) + Gap;
            ry += EditorStepSettings(cx, ry, right, d) + Gap;
            ry += EditorStepAbilities(cx, ry, right, d) + Gap;
            ry += EditorStepSounds(cx, ry, right, d) + Gap;
            ry += EditorStepGeneral(cx, ry, right, d) + Gap;
            ry += EditorStepMeta(cx, ry, right, d) + Gap;
            // The publish step is left out in view-only mode.
            if (!_viewOnly) ry += EditorStepPublish(cx, ry, right, d) + Gap;
            // Returns the lower of the two column bottoms as an absolute y, not a height.
            return Mathf.Max(vy, ry);
        }

        /// <summary>
        /// Draws one numbered step box: a 20-pixel top margin, a 42-pixel title row, then the body,
        /// inset 22 pixels and 44 narrower, which returns its own height.
        /// </summary>
        private float Step(string id, float x, float y, float w, int n, string title, Func<float, float, float, float> body)
        {
            float y0 = y;
            BoxBg(id, x, y, w, null);
            float bodyY = y + 20f;
            StepLabel(x + 20f, bodyY, n, title);
            bodyY += 42f;
            bodyY += body(x + 22f, bodyY, w - 44f);
            bodyY += Gap;
            // BoxEnd receives both the top and the final y so the box background spans the title,
            // the body and the trailing Gap.
            BoxEnd(id, y0, bodyY);
            return bodyY - y0;
        }
    }
}
