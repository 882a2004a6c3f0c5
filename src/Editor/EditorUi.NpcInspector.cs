/*
 * Draws the editor inspector for an NPC spawn point and for the NPC type it points to, using
 * immediate-mode widgets such as Slider, Toggle and Grid. Each widget gets the current value and
 * returns a new one. The code writes the new value back only when it differs, then calls Change.
 * DrawNpcProp handles the per-point settings (position, facing, count, respawn, wave) and then
 * hands over to NpcTypeSections. That method edits the NpcTypeSpec shared by every spawn point
 * using the same prefab, and adds the boss, dialog, animation and drop sections. Edits that
 * replace objects or collections are wrapped in Later rather than applied in the middle of
 * drawing.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build.Items;
using LorviNex.Format;
using LorviNex.Npc;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        /// <summary>
        /// Maps an animation role key to its display label. Any unknown key, including null, falls
        /// through to the Idle label.
        /// </summary>
        private static string NpcRoleLabel(string r)
        {
            switch (r)
            {
                case "walk": return Loc.Tr("Gehen", "Walk");
                case "run":  return Loc.Tr("Rennen", "Run");
                case "attack": return Loc.Tr("Angriff", "Attack");
                case "hit":  return Loc.Tr("Treffer", "Hit");
                case "death": return Loc.Tr("Tod", "Death");
                case "talk": return Loc.Tr("Reden", "Talk");
                default:    return Loc.Tr("Ruhe", "Idle");
            }
        }
        /// <summary>
        /// Draws the spawn-point inspector for one prop. The type is resolved from p.Prefab, and a
        /// missing type cuts the panel short so only the type picker is shown.
        /// </summary>
        private void DrawNpcProp(PropSpec p)
        {
            var map = EditorSession.Map;
            var type = NpcCatalog.TypeOf(p.Prefab);
            InHeader(Loc.Tr("Spawnpunkt", "Spawn point"), NpcCatalog.Label(p.Prefab),
                type != null ? NpcBodyLabel(type) : Loc.Tr("Typ fehlt", "type missing"), PrefabIcons.Get(p.Prefab), IconId.Person);
            // The action buttons appear only when exactly one object is selected.
            if (EditorSession.Selection.Count == 1) Actions();

            // A prefab whose type no longer exists in the map gets a warning plus the type switch,
            // so the user can repoint or delete it. Nothing else is drawn.
            if (type == null)
            {
                Callout(Loc.Tr($"Den NPC-Typ „{NpcCatalog.IdOf(p.Prefab)}“ gibt es in dieser Karte nicht (mehr). Anderen Typ wählen oder den Punkt löschen.",
                    $"The NPC type “{NpcCatalog.IdOf(p.Prefab)}” doesn't exist in this map (anymore). Pick another type or delete the point."), CalloutKind.Warn);
                NpcTypeSwitch(p, map);
                return;
            }

            // The fallback spec is written into p.Npc only when a field actually changes, so
            // merely viewing a point never adds an Npc block.
            var npc = p.Npc ?? new NpcPropSpec();
            // Counts every prop with the same prefab, compared case-insensitively, including this
            // one. The type section uses this count to word its hint and the delete warning.
            int uses = Enumerable.Count(map.Props,
                x => string.Equals(x.Prefab, p.Prefab, StringComparison.OrdinalIgnoreCase));

            // The header summary is built only on repaint passes. For example, Count 3 and Respawn
            // 30 give "3× · every 30 s", and Count 1 with Respawn 0 gives just "once".
            string summary = IsRepaint ? (npc.Count > 1 ? $"{npc.Count}× · " : "") +
                (npc.Respawn > 0 ? Loc.Tr($"alle {npc.Respawn:0} s", $"every {npc.Respawn:0} s") : Loc.Tr("einmal", "once")) : null;
            if (BeginSection("npc.spot", Loc.Tr("Spawnpunkt", "Spawn point"), summary, true, IconId.Target))
            {
                Vector3Row(Loc.Tr("Position", "Position"), p.Pos, "npos", v => { p.Pos = v; Change(true, false, true); });
                // Facing edits only the Y component of the rotation.
                float yaw = InAt(p.Rot, 1);
                float ny = Slider(Loc.Tr("Blickrichtung", "Facing"), yaw, 0f, 360f, "°");
                if (!Mathf.Approximately(ny, yaw))
                {
                    // Writing a fresh array drops any pitch and roll the point had, keeping the
                    // yaw alone.
                    p.Rot = new[] { 0f, ny, 0f };
                    Change(true, false, true);
                }
                // The count slider returns a float, and rounding it keeps Count a whole number
                // from 1 to 20.
                int count = Mathf.RoundToInt(Slider(Loc.Tr("Anzahl", "Count"), npc.Count, 1, 20, ""));
                if (count != npc.Count)
                {
                    npc.Count = count;
                    p.Npc = npc;
                    Change(false, false, false);
                }
                // Spread is only offered when more than one NPC spawns here, because a single NPC
                // has nothing to spread.
                if (npc.Count > 1)
                {
                    float spread = Slider(Loc.Tr("Streuung", "Spread"), npc.Radius, 0f, 15f, "m");
                    if (!Mathf.Approximately(spread, npc.Radius))
                    {
                        npc.Radius = spread;
                        p.Npc = npc;
                        Change(false, false, false);
                    }
                }
                float resp = Slider(Loc.Tr("Wiederkehr", "Respawn"), npc.Respawn, 0f, 300f, "s");
                // The comparison uses the unrounded slider value, but the stored value is rounded.
                // For example, 12.6 is stored as 13 s.
                if (!Mathf.Approximately(resp, npc.Respawn))
                {
                    npc.Respawn = Mathf.Round(resp);
                    p.Npc = npc;
                    Change(false, false, false);
                }
                Hint(npc.Respawn > 0 ? Loc.Tr($"Nach dem Tod kommt nach {npc.Respawn:0} s ein neuer.", $"After a death a new one appears after {npc.Respawn:0} s.") : Loc.Tr("0 = kommt nicht wieder.", "0 = doesn't come back."));
                bool wave = Toggle(Loc.Tr("Nur für Wellen (am Start leer)", "Waves only (empty at start)"), npc.Wave, Loc.Tr("Hier erscheinen die NPCs der Wellen (Karte › Wellen). Beim Start spawnt hier nichts.", "Wave enemies appear here (Map › Waves). Nothing spawns here at the start."));
                if (wave != npc.Wave)
                {
                    npc.Wave = wave;
                    p.Npc = npc;
                    Change(false, false, false);
                }
                // The type switch sits inside the section, so a collapsed section hides it for
                // points whose type exists.
                NpcTypeSwitch(p, map);
                EndSection();
            }

            NpcTypeSections(type, map, uses);

            Spacer(4);
            Callout(Loc.Tr("Ausprobieren: P drücken – außerhalb des Editors laufen die Figuren los. F8 bringt dich zurück.", "Try it: press P – outside the editor the characters come alive. F8 brings you back."), CalloutKind.Info);
        }

        // Die Werte des Typs – sie gelten für ALLE Spawnpunkte dieser Art.
        private void NpcTypeSections(NpcTypeSpec type, LorviNex.Format.PeakMap map, int uses)
        {
            // Falls back to the type Id when no display name is set.
            string name = string.IsNullOrEmpty(type.Name) ? type.Id : type.Name;
            string summary = IsRepaint ? $"{NpcFactionLabel(type.Faction)} · {type.Hp:0} HP · {type.Damage:0} {Loc.Tr("Schaden", "dmg")}" : null;
            if (BeginSection("npc.type", Loc.Tr($"NPC-Typ „{name}“", $"NPC type “{name}”"), summary, true, IconId.Person))
            {
                // The wording depends on the use count. More than one use names the count, one use
                // says it applies to every point, and zero uses says the type only arrives with
                // waves.
                Hint(uses > 1 ? Loc.Tr($"Gilt für alle {uses} Spawnpunkte dieses Typs.", $"Applies to all {uses} spawn points of this type.")
                    : uses == 1 ? Loc.Tr("Gilt für jeden Spawnpunkt dieses Typs.", "Applies to every spawn point of this type.")
                    : Loc.Tr("Ohne Spawnpunkt – kommt nur mit den Wellen.", "No spawn point – only comes with the waves."));
                string newName = TextRow(Loc.Tr("Name", "Name"), type.Name, "npcname");
                if (newName != type.Name)
                {
                    type.Name = newName;
                    Change(false, false, false);
                }

                // Looks for a workshop entry the user owns and did not download, whose source map
                // Id equals this map and whose source type matches this type Id
                // case-insensitively. Finding one switches the button from share to update.
                var mine = Enumerable.FirstOrDefault(LorviNex.Airport.WorkshopNpcs.Items,
                    x => x.Mine && !x.Downloaded && x.Data.SourceMap == map.Id
                        && string.Equals(x.Data.SourceType, type.Id, StringComparison.OrdinalIgnoreCase));
                if (Button(mine == null ? Loc.Tr("Im Workshop teilen …", "Share in workshop …") : Loc.Tr("Im Workshop aktualisieren …", "Update in workshop …"), false, IconId.Cloud,
                    Loc.Tr("Legt den Typ samt Modell, Helfern (Boss) und eigener Beute als NPC-Paket im Workshop ab – dort Vorschaubild, Angaben und „Online veröffentlichen“.", "Stores the type with model, helpers (boss) and custom loot as an NPC package in the workshop – there: thumbnail, details and “Publish online”.")))
                    Later(() => ShareNpcType(type));
                if (mine != null)
                    Muted(Loc.Tr($"Geteilt als „{mine.Title}“ (Rev. {mine.Data.Revision}) – Änderungen hier kommen erst mit „aktualisieren“ ins Paket.", $"Shared as “{mine.Title}” (rev {mine.Data.Revision}) – changes here only reach the package with “update”."));

                InCaption(Loc.Tr("Haltung", "Attitude"));
                // Faction is one of three fixed options. A change calls Change with different
                // flags than most other edits in this file.
                Grid(NpcFactions, 3, NpcFactionLabel, f => type.Faction == f,
                    f => { if (type.Faction != f) { type.Faction = f; Change(false, true, true); } },
                    true, f => f == "neutral" ? Loc.Tr("Greift erst an, wenn man ihn trifft.", "Only attacks once hit.")
                        : f == "friendly" ? Loc.Tr("Greift nie an.", "Never attacks.") : Loc.Tr("Greift jeden Spieler an, den er sieht.", "Attacks every player it sees."));

                InCaption(Loc.Tr("Verhalten", "Behaviour"));
                Grid(NpcBrains, 3, NpcBrainLabel, b => type.Brain == b,
                    b =>
                    {
                        if (type.Brain == b) return;
                        type.Brain = b;
                        // Switching to ranged creates the ranged spec if needed and raises sight
                        // range to at least range + 4. For example, Range 20 with Aggro 15 becomes
                        // 24.
                        if (b == "ranged")
                        {
                            type.Ranged = type.Ranged ?? new NpcRangedSpec();
                            type.Aggro = Mathf.Max(type.Aggro, type.Ranged.Range + 4f);
                        }
                        // A pet is forced to friendly. When the faction really changes, this uses
                        // the same Change flags as the faction grid, and any other brain change
                        // uses the plain Change call.
                        if (b == "pet" && type.Faction != "friendly") { type.Faction = "friendly"; Change(false, true, true); }
                        else Change(false, false, false);
                    },
                    true, b => b == "pet" ? Loc.Tr("Freundlich: Spieler nehmen es mit E mit, es folgt und hilft im Kampf." ,"Friendly: players take it along with E, it follows and helps in fights.") : b == "ranged" ? Loc.Tr("Hält Abstand und schießt Pfeile, Steine, Kugeln oder Zauber.", "Keeps its distance and shoots arrows, stones, bullets or spells.") : null);

                // The ranged settings follow the behaviour grid directly, so they only appear
                // while the brain is ranged.
                if (type.Brain == "ranged") NpcRangedUi(type);
                // Das Haustier: wie nah es beim Besitzer bleibt, und ob es selbst loslegt.
                if (type.Brain == "pet")
                {
                    NpcSlider(Loc.Tr("Folgt im Abstand", "Follows at"), type.Follow, 1f, 8f, "m", v => type.Follow = v);
                    bool fights = Toggle(Loc.Tr("Kämpft mit (greift Gegner nahe dem Besitzer an)", "Fights along (attacks enemies near its owner)"), type.PetFights);
                    if (fights != type.PetFights) { type.PetFights = fights; Change(false, false, false); }
                    Hint(Loc.Tr("Spieler drücken E vor dem Tier: „mitnehmen“ bzw. „hier bleiben lassen“. Freundliche Figuren nehmen keinen Schaden von Spielern." ,"Players press E in front of the animal: “take along” or “tell to stay”. Friendly characters take no damage from players."));
                }
                // Each NpcSlider setter rounds where the stored value must be whole, such as
                // health, damage, knockback, sight range and leash.
                NpcSlider(Loc.Tr("Lebenspunkte", "Health"), type.Hp, 5f, 1000f, "HP", v => type.Hp = Mathf.Round(v));
                // Armour is stored as a fraction but edited as a percent. For example, a slider
                // value of 35 stores 0.35, and 0.35 shows as 35.
                NpcSlider(Loc.Tr("Rüstung", "Armour"), type.Armor * 100f, 0f, 90f, "%", v => type.Armor = Mathf.Round(v) / 100f);
                NpcSlider(Loc.Tr("Schaden", "Damage"), type.Damage, 0f, 100f, "", v => type.Damage = Mathf.Round(v));
                // A null DamageKind is shown as "injury". It stays null until the user picks a
                // kind.
                Grid(NpcKinds, 4, NpcKindLabel, k => (type.DamageKind ?? "injury") == k,
                    k => { type.DamageKind = k; Change(false, false, false); }, true, null);
                Hint(Loc.Tr("100 Schaden = eine volle Leiste. Die Großaxt macht 12, die Pistole 15.", "100 damage = a full bar. The great axe does 12, the pistol 15."));
                NpcSlider(Loc.Tr("Angriffspause", "Attack pause"), type.Cooldown, 0.3f, 5f, "s", v => type.Cooldown = v);
                NpcSlider(Loc.Tr("Reichweite", "Reach"), type.AttackRange, 0.5f, 6f, "m", v => type.AttackRange = v);
                NpcSlider(Loc.Tr("Rückstoß", "Knockback"), type.Knockback, 0f, 40f, "", v => type.Knockback = Mathf.Round(v));
                NpcSlider(Loc.Tr("Taumeln", "Stun"), type.Stun, 0f, 5f, "s", v => type.Stun = v);
                NpcSlider(Loc.Tr("Wahrnehmung", "Sight range"), type.Aggro, 2f, 60f, "m", v => type.Aggro = Mathf.Round(v));
                NpcSlider(Loc.Tr("Leine", "Leash"), type.Leash, 0f, 200f, "m", v => type.Leash = Mathf.Round(v));
                Hint(Loc.Tr("Leine: weiter vom Spawnpunkt gibt er auf und kehrt um (0 = verfolgt überallhin)." ,"Leash: farther from the spawn point it gives up and returns (0 = follows anywhere)."));
                // The zombie body gets only a climb toggle here. Chase speed, walk speed and size
                // are offered only for other bodies.
                if (type.Body == "zombie")
                {
                    bool climb = Toggle(Loc.Tr("Darf klettern", "May climb"), type.Climb, Loc.Tr("Aus: Wände und Felsen sind für ihn eine Grenze.", "Off: walls and rocks stop him."));
                    if (climb != type.Climb) { type.Climb = climb; Change(false, false, false); }
                }
                else
                {
                    NpcSlider(Loc.Tr("Tempo (jagen)", "Speed (chase)"), type.Speed, 0.5f, 12f, "m/s", v => type.Speed = v);
                    NpcSlider(Loc.Tr("Tempo (gehen)", "Speed (walk)"), type.WalkSpeed, 0.3f, 6f, "m/s", v => type.WalkSpeed = v);
                    float sc = Slider(Loc.Tr("Größe", "Size"), type.Scale, 0.2f, 5f, "×");
                    // Size is the one type field here that calls Change with all three flags set.
                    if (!Mathf.Approximately(sc, type.Scale)) { type.Scale = sc; Change(true, true, true); }
                }
                bool hb = Toggle(Loc.Tr("Lebensbalken zeigen", "Show health bar"), type.HealthBar);
                if (hb != type.HealthBar) { type.HealthBar = hb; Change(false, false, false); }

                if (Button(Loc.Tr("Typ aus der Karte löschen", "Delete type from map"), Btn.Danger, IconId.Trash, Loc.Tr($"Löscht den Typ samt allen {uses} Spawnpunkten und seinen Einträgen in den Wellen – Strg+Z holt ihn zurück.", $"Deletes the type with all {uses} spawn points and its wave entries – Ctrl+Z brings it back.")))
                {
                    // The type Id is copied to a local before deferring, so the deferred removal
                    // uses the Id seen at click time.
                    string tid = type.Id;
                    Later(() => NpcRemoveType(tid));
                }
                EndSection();
            }

            // Only hostile types get the boss section.
            if (type.Faction == "hostile") NpcBossUi(type, map);
            // Non-zombie types show the dialog section exactly once. It comes before the
            // animations unless the type is hostile, and then it comes after them. Zombies get
            // neither dialog nor animations, only drops.
            bool talkFirst = type.Faction != "hostile" && type.Body != "zombie";
            if (talkFirst) NpcDialog(type);
            if (type.Body != "zombie") NpcAnims(type);
            NpcDrops(type);
            if (!talkFirst && type.Body != "zombie") NpcDialog(type);
        }

        /// <summary>
        /// Maps a projectile key to its label. Any unknown or null key shows as Stone, which
        /// matches the "stone" default used in the projectile grid.
        /// </summary>
        private static string NpcProjectileLabel(string p)
        {
            switch (p)
            {
                case "arrow": return Loc.Tr("Pfeil", "Arrow");
                case "bolt": return Loc.Tr("Bolzen", "Bolt");
                case "bullet": return Loc.Tr("Kugel", "Bullet");
                case "spell": return Loc.Tr("Zauber", "Spell");
                default: return Loc.Tr("Stein", "Stone");
            }
        }

        /// <summary>
        /// Draws the ranged-attack settings. The zombie body gets only a warning and no settings.
        /// </summary>
        private void NpcRangedUi(NpcTypeSpec type)
        {
            if (type.Body == "zombie")
            {
                Callout(Loc.Tr("Der Pilz-Zombie kämpft nur mit Bissen – „schießt“ wirkt bei eigenen Modellen.", "The mushroom zombie only bites – “shoots” works with custom models."), CalloutKind.Warn);
                return;
            }
            // The spec is assigned back to the type before any widget runs, so edits made through
            // the lambdas below land on the stored object.
            var r = type.Ranged ?? new NpcRangedSpec();
            type.Ranged = r;
            InCaption(Loc.Tr("Geschoss", "Projectile"));
            Grid(NpcProjectiles, 5, NpcProjectileLabel, p => (r.Projectile ?? "stone") == p,
                p => { r.Projectile = p; if (p == "spell" && string.IsNullOrEmpty(r.Element)) r.Element = "fire"; Change(false, false, false); }, true, null);
            InCaption(Loc.Tr("Element (Zauber oder Leuchtspur)", "Element (spell or glowing trail)"));
            // An empty string is placed first as the "none" option, followed by every element Id
            // from ForgeVfx.
            var elementIds = new List<string> { "" };
            elementIds.AddRange(Enumerable.Select(ForgeVfx.Elements, e => e.Id));
            // An Id that ForgeVfx cannot find is shown as the raw Id.
            Grid(elementIds, 3, e => e == "" ? Loc.Tr("keins", "none") : ForgeVfx.Find(e)?.Name ?? e, e => (r.Element ?? "") == e,
                e => { r.Element = e; Change(false, false, false); }, true, e => ForgeVfx.Find(e)?.Desc);
            // Raising range also lifts sight range to at least range + 4, the same rule used when
            // the brain switches to ranged.
            NpcSlider(Loc.Tr("Reichweite", "Range"), r.Range, 5f, 60f, "m", v => { r.Range = Mathf.Round(v); type.Aggro = Mathf.Max(type.Aggro, r.Range + 4f); });
            NpcSlider(Loc.Tr("Abstand halten", "Keep away"), r.KeepAway, 0f, 20f, "m", v => r.KeepAway = Mathf.Round(v));
            NpcSlider(Loc.Tr("Geschosstempo", "Projectile speed"), r.Speed, 5f, 80f, "m/s", v => r.Speed = Mathf.Round(v));
            // Gravity is stored as a fraction and edited as a percent, the same pattern as armour.
            NpcSlider(Loc.Tr("Fallkurve", "Drop"), r.Gravity * 100f, 0f, 100f, "%", v => r.Gravity = Mathf.Round(v) / 100f);
            NpcSlider(Loc.Tr("Streuung", "Spread"), r.Spread, 0f, 15f, "°", v => r.Spread = v);
            NpcSlider(Loc.Tr("Geschossgröße", "Projectile size"), r.Scale, 0.3f, 3f, "×", v => r.Scale = v);
            Muted(Loc.Tr("Er schießt, sobald er dich in Reichweite sieht, und weicht zurück, wenn du näher als „Abstand halten“ kommst. Schaden und Pause stehen weiter unten.", "It shoots as soon as it sees you in range and backs off when you get closer than “keep away”. Damage and pause are set further down."));
        }

        // Der Boss: eigener Lebensbalken oben am Bildschirm samt Namen,
        // wird unter einer Lebensschwelle wütend und ruft Gefährten.
        private void NpcBossUi(NpcTypeSpec type, LorviNex.Format.PeakMap map)
        {
            var boss = type.Boss;
            // The section starts open only for existing bosses. When it is collapsed, nothing
            // below runs and EndSection is not called.
            if (!BeginSection("npc.boss", Loc.Tr("Boss", "Boss"), boss == null ? Loc.Tr("nein", "no") : Loc.Tr("ja", "yes"), boss != null, IconId.Warn)) return;
            bool isBoss = Toggle(Loc.Tr("Ist ein Boss (großer Lebensbalken oben, Wut, Helfer)", "Is a boss (big health bar at the top, rage, helpers)"), boss != null);
            // Toggling boss on or off is deferred. Turning it on with health under 300 sets health
            // to 600. The method then closes the section and returns, so boss fields are never
            // drawn in the same pass as the switch.
            if (isBoss != (boss != null)) { Later(() => { type.Boss = isBoss ? new NpcBossSpec() : null; if (isBoss && type.Hp < 300f) type.Hp = 600f; Change(false, false, false); }); EndSection(); return; }
            if (boss == null)
            {
                Muted(Loc.Tr("Bosse haben einen großen Balken mit Namen oben am Bildschirm, werden wütend und rufen Helfer." ,"Bosses get a big named bar at the top of the screen, get enraged and call helpers."));
                EndSection();
                return;
            }
            NpcSlider(Loc.Tr("Wütend ab", "Enraged below"), boss.EnrageAt * 100f, 0f, 90f, "%", v => boss.EnrageAt = Mathf.Round(v) / 100f);
            NpcSlider(Loc.Tr("Wut-Stärke", "Rage strength"), boss.Enrage * 100f, 100f, 250f, "%", v => boss.Enrage = Mathf.Round(v) / 100f);
            // The P0 format shows fractions as percents. For example, EnrageAt 0.3 and Enrage 1.5
            // read as 30 and 150 percent.
            Muted(boss.EnrageAt > 0f ? Loc.Tr($"Unter {boss.EnrageAt:P0} Lebenspunkten: {boss.Enrage:P0} Tempo und Schaden, kürzere Pausen.", $"Below {boss.EnrageAt:P0} health: {boss.Enrage:P0} speed and damage, shorter pauses.") : Loc.Tr("0 % = wird nie wütend.", "0 % = never enraged."));
            InCaption(Loc.Tr("Helfer", "Helpers"));
            var list = new List<string> { "" };
            // Helper candidates are the other hostile types in the map, never the boss type
            // itself. A null type list gives only the "none" entry.
            list.AddRange(Enumerable.Select(
                Enumerable.Where(map.Npcs?.Types ?? new List<NpcTypeSpec>(), t => t != type && t.Faction == "hostile"), t => t.Id));
            // Labels are built through NpcCatalog using the "npc:" prefix, the same form as
            // spawn-point prefabs.
            Grid(list, 3, id => id == "" ? Loc.Tr("keine", "none") : NpcCatalog.Label("npc:" + id), id => (boss.Adds ?? "") == id,
                id => { boss.Adds = id; Change(false, false, false); }, true, null);
            // Die Menge und die Augenblicke, in denen Helfer kommen, gibt es erst, wenn gewählt ist,
            // wer gerufen wird.
            if (!string.IsNullOrEmpty(boss.Adds))
            {
                NpcSlider(Loc.Tr("Anzahl je Ruf", "Count per call"), boss.AddsCount, 1, 10, "", v => boss.AddsCount = Mathf.RoundToInt(v));
                // A null threshold list counts as zero calls.
                int calls = boss.AddsAt?.Count ?? 0;
                int newCalls = Mathf.RoundToInt(Slider(Loc.Tr("Wie oft", "How often"), calls, 1, 4, "×"));
                if (newCalls != calls)
                {
                    // Call thresholds are spread evenly below full health and rounded to whole
                    // percents. For example, 3 calls give 0.75, 0.5 and 0.25, and 2 calls give
                    // 0.67 and 0.33. Changing the count replaces the whole list.
                    boss.AddsAt = Enumerable.Range(1, newCalls)
                        .Select(i => Mathf.Round(100 * (1f - (float)i / (newCalls + 1))) / 100f).ToList();
                    Change(false, false, false);
                }
                Muted(Loc.Tr($"Ruft {boss.AddsCount} Helfer bei {string.Join(", ", boss.AddsAt?.Select(x => x.ToString("P0")) ?? Array.Empty<string>())} Lebenspunkten."
                    ,$"Calls {boss.AddsCount} helpers at {string.Join(", ", boss.AddsAt?.Select(x => x.ToString("P0")) ?? Array.Empty<string>())} health."));
            }
            EndSection();
        }

        /// <summary>
        /// Wraps Slider so the setter and Change run only when the value moved beyond float jitter.
        /// The setter may round or convert the value before it is stored.
        /// </summary>
        private void NpcSlider(string label, float value, float min, float max, string unit, Action<float> set)
        {
            float v = Slider(label, value, min, max, unit);
            if (!Mathf.Approximately(v, value)) { set(v); Change(false, false, false); }
        }

        /// <summary>
        /// Offers a grid of the map's NPC types for repointing this spawn point.
        /// </summary>
        private void NpcTypeSwitch(PropSpec p, LorviNex.Format.PeakMap map)
        {
            var types = map.Npcs?.Types ?? new List<NpcTypeSpec>();
            // The grid is skipped only when there are fewer than two types and the current prefab
            // resolves to one of them. A point whose type is missing always shows the grid, even
            // if it is empty.
            if (types.Count < 2 && NpcCatalog.TypeOf(p.Prefab) != null) return;
            InCaption(Loc.Tr("Typ", "Type"));
            // A type is shown as selected when "npc:" plus its Id matches the prefab
            // case-insensitively. Choosing a type rewrites the prefab in a deferred call.
            Grid(types, 2, t => string.IsNullOrEmpty(t.Name) ? t.Id : t.Name,
                t => string.Equals("npc:" + t.Id, p.Prefab, StringComparison.OrdinalIgnoreCase),
                t => Later(() => { p.Prefab = "npc:" + t.Id; Change(false, false, true); }), true, null);
        }
    }
}
