/*
 * Draws the abilities step of the item editor: an intro text, one card per ability the item
 * already has and, while it has fewer than four, two chip rows of presets, one for moving the
 * player and one for putting things into the world. A picked chip becomes a new ability from its
 * preset, and the change to the item goes through Later: the ability is appended, and a fitting
 * worn or held model and the category may be set with it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using LorviNex.Build;
using LorviNex.Build.Items;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        private float EditorStepAbilities(float x, float y, float w, ItemDef d)
        {
            return Step("ie_abil", x, y, w, 4, Loc.Tr("Fähigkeiten", "Abilities"), delegate(float bx, float by, float bw)
            {
                // Content is laid out downward from by, and the delegate returns the height it
                // used as by minus start.
                var start = by;
                string t = Loc.Tr("Bewegen den Spieler (Kanone, Jetpack, Ballon, Schirm, Gleiter, Fallschirm …) oder setzen etwas in die Welt (Seil, Kette, Enterhaken, Wolke, Kletterhaken). Bis zu 4 je Item – mit jeder Wirkung und dem Licht kombinierbar (z. B. Schrotflinte mit Rückstoß-Sprung).", "Move the player (cannon, jetpack, balloon, umbrella, glider, parachute …) or put something into the world (rope, chain, grappling hook, cloud, piton). Up to 4 per item – combine them with any effect and the light (e.g. a shotgun with a recoil jump).");
                var ls = St(F.Body, 12, Ws.Muted);
                float lh = Height(ls, t, bw);
                Label(new Rect(bx, by, bw, lh), t, ls);
                by += lh + 10f;

                // Abilities may be null; then no cards are drawn and n counts as 0.
                var list = d.Abilities;
                if (list != null) for (int i = 0; i < list.Count; i++)
                {
                    by += AbilityCard(bx, by, bw, d, list[i], i);
                    by += 10f;
                }
                int n = list?.Count ?? 0;
                if (n < 4)
                {
                    Caps(new Rect(bx, by, bw, 16f), (n == 0 ? Loc.Tr("Fähigkeit hinzufügen", "Add an ability") : Loc.Tr("Weitere Fähigkeit", "Another ability")) + Loc.Tr(" · Bewegen", " · Move"));
                    by += 22f;
                    // The parachute preset is hidden once any existing ability has Do "parachute",
                    // so an item gets at most one.
                    var presets = AbilityDef.Presets.Where(p => !p.World && (p.Key != "parachute" || list == null || list.All(a => a.Do != "parachute"))).ToList();
                    by += ChipFlow(new Rect(bx, by, bw, 90f), presets.Select(p => "+ " + p.Label).ToList(), null, out int pi, 28f, _ => (Color?)AbilityColor) + 8f;
                    Caps(new Rect(bx, by, bw, 16f), Loc.Tr("In die Welt setzen", "Put into the world"));
                    by += 22f;
                    // The piton preset is filtered the same way, by existing abilities with Do
                    // "piton".
                    var worldPresets = AbilityDef.Presets.Where(p => p.World && (p.Key != "piton" || list == null || list.All(a => a.Do != "piton"))).ToList();
                    by += ChipFlow(new Rect(bx, by, bw, 90f), worldPresets.Select(p => "+ " + p.Label).ToList(), null, out int wi, 28f, _ => (Color?)AbilityColor) + 8f;
                    // Both rows report a picked index; a pick from the world row is moved into
                    // presets/pi so one branch handles both, and a pick from the move row wins if
                    // both report one.
                    if (pi < 0 && wi >= 0) { presets = worldPresets; pi = wi; }  // picked one from the world list
                    if (pi >= 0)
                    {
                        var add = AbilityDef.FromPreset(presets[pi].Key);
                        if (add != null)
                        {
                            // charge trigger only where the item allows it – otherwise back to press
                            if (add.On == "charge" && !d.ChargeAllowed) add.On = "press";
                            // The key is captured for the deferred action because presets may be
                            // reassigned above.
                            string key = presets[pi].Key;
                            Later(delegate
                            {
                                (d.Abilities ??= new List<AbilityDef>()).Add(add);
                                // the fitting model if it was still free
                                if (key == "jetpack" && d.Wear == "none" && d.UseKind != "consume") d.Wear = "jetpack";
                                // Unlike jetpack, rocketpack replaces any worn model as long as
                                // the item isn't consumed.
                                if (key == "rocketpack" && d.UseKind != "consume") d.Wear = "rocketpack";
                                if (key == "glider" && !d.HoldFromGame && d.Wear == "none" && GameModels.Exists("Glider")) d.Hold = "game:Glider";
                                if (key == "umbrella" && !d.HoldFromGame && d.Wear == "none" && GameModels.Exists("Parasol")) d.Hold = "game:Parasol";
                                // Only items without a use and in either of these two categories
                                // are moved to the movement category.
                                if (d.UseKind == "none" && (d.Category == "Sonstiges" || d.Category == "Essen & Trinken")) d.Category = "Bewegung";
                            });
                        }
                    }
                }
                return by - start;
            });
        }
    }
}
