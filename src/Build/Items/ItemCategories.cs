/*
 * Keeps eight fixed German category keys and turns them into chooser labels and hint lines in the
 * player's language. It also sorts vanilla prefab names into a category with an ordered prefix
 * table, and coerces free text into a category key. OfVanilla and Normalize only ever return one
 * of the eight constants, so callers can rely on getting a known key.
 */
using System;

namespace LorviNex.Build.Items
{
    // Categories for the chooser. Stored as a fixed German key (stable on disk and
    // for sharing); shown in the player's language.
    internal static class ItemCategories
    {
        /// <summary>
        /// These strings are the stored values themselves. Renaming one makes keys saved under the
        /// old text fall through Normalize to Misc, unless the old text is also one of its aliases.
        /// </summary>
        internal const string Food = "Essen & Trinken";
        internal const string Healing = "Heilung";
        internal const string Movement = "Bewegung";
        internal const string Tools = "Werkzeug & Licht";
        internal const string Weapons = "Waffen";
        internal const string Throw = "Werfen & Spielen";
        internal const string Mystic = "Mystisch";
        internal const string Misc = "Sonstiges";

        /// <summary>
        /// Normalize checks input against every entry here, so a new category must be added here as
        /// well as to the Display and Hint switches.
        /// </summary>
        internal static readonly string[] All =
        {
            Food, Healing, Movement, Tools, Weapons, Throw, Mystic, Misc,
        };

        internal static string Display(string key)
        {
            // The keys are already German, so in German mode the key is its own label. A null key
            // becomes an empty string.
            if (!Loc.En) return key ?? "";
            // A switch on const strings compares exactly, so a key with other casing or extra
            // spaces reaches default and is shown unchanged.
            switch (key)
            {
                case Food: return "Food & drink";
                case Healing: return "Healing";
                case Movement: return "Movement";
                case Tools: return "Tools & light";
                case Weapons: return "Weapons";
                case Throw: return "Throwing & fun";
                case Mystic: return "Mystic";
                case Misc: return "Other";
                default: return key ?? "";
            }
        }

        // Second line under the heading: what the group is about.
        internal static string Hint(string key)
        {
            // Unlike Display, this has no early return for German. Loc.Tr picks the language for
            // each hint.
            switch (key)
            {
                case Food:
                    return Loc.Tr("Stillt Hunger, manchmal mit Nebenwirkung",
                        "Fills hunger, sometimes with side effects");
                case Healing:
                    return Loc.Tr("Heilt Verletzung, Gift, Kälte …", "Heals injury, poison, cold …");
                case Movement:
                    return Loc.Tr("Seile, Haken, Gleiten, Springen", "Ropes, pitons, gliding, jumping");
                case Tools:
                    return Loc.Tr("Licht, Orientierung, Lager", "Light, navigation, camp");
                case Weapons:
                    return Loc.Tr("Nahkampf, Fernkampf, Sprengstoff", "Melee, ranged, explosives");
                case Throw:
                    return Loc.Tr("Werfen, spielen, ärgern", "Throw, play, annoy");
                case Mystic:
                    return Loc.Tr("Magie, Flüche, Amulette", "Magic, curses, amulets");
                // A null or unknown key gets the Misc hint, so the heading always has a second
                // line.
                default:
                    return Loc.Tr("Alles andere", "Everything else");
            }
        }

        // Owning group of a vanilla prefab, for the library. Props and "C_" parts
        // are Misc by rule.
        internal static string OfVanilla(string prefab)
        {
            // A null or empty prefab is treated as Misc rather than rejected.
            if (string.IsNullOrEmpty(prefab)) return Misc;
            // Only the "_Prop" suffix test ignores case; the "_Prop " substring and "C_" prefix
            // tests are case-sensitive. This check runs before Rules, so "Torch_Prop" lands in
            // Misc even though "Torch" would match Tools.
            if (prefab.EndsWith("_Prop", StringComparison.OrdinalIgnoreCase) || prefab.Contains("_Prop ")
                || prefab.StartsWith("C_", StringComparison.Ordinal))
                return Misc;
            // First match wins, so "Bugle_Magic" is Mystic while "Bugle" is Tools.
            foreach (var (prefix, group) in Rules)
                if (prefab.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return group;
            // A prefab that matches no prefix, for example an unlisted item, also falls back to
            // Misc.
            return Misc;
        }

        internal static string Normalize(string key)
        {
            // Null, empty or whitespace-only input becomes Misc, so a stored Category is never
            // blank.
            if (string.IsNullOrWhiteSpace(key)) return Misc;
            string t = key.Trim();
            // Matching ignores case but returns the canonical constant. For example, " heilung "
            // is trimmed to "heilung" and comes back as "Heilung".
            foreach (var k in All)
                if (string.Equals(k, t, StringComparison.OrdinalIgnoreCase)) return k;
            // Only single-word aliases reach this switch. Any other text, including a typo,
            // quietly becomes Misc rather than raising an error.
            switch (t.ToLowerInvariant())
            {
                // "Essen" alone needs an alias because the full key is "Essen & Trinken" and does
                // not match it in the loop above.
                case "food": case "essen": case "drink": case "trinken": return Food;
                case "heal": case "healing": case "heilen": return Healing;
                case "move": case "movement": case "klettern": return Movement;
                case "tool": case "tools": case "licht": case "light": case "werkzeug": return Tools;
                // The German "waffen" is missing from this list because it already equals the key
                // "Waffen" case-insensitively, so the loop above returns it.
                case "waffe": case "weapons": case "weapon": return Weapons;
                case "throw": case "werfen": case "toy": case "spielzeug": return Throw;
                case "magie": case "magic": case "mystic": return Mystic;
                // Misc is the catch-all here, the same as in OfVanilla and Hint.
                default: return Misc;
            }
        }

        // First match wins, so the more specific rule must stand above the general one.
        static readonly (string prefix, string group)[] Rules =
        {
            ("Bugle_Magic", Mystic), ("Bugle_Scoutmaster", Mystic), ("Amulet_", Mystic),
            ("Cursed Skull", Mystic), ("BookOfBones", Mystic), ("PandorasBox", Mystic),
            ("ScoutEffigy", Mystic), ("AncientIdol", Mystic), ("Strange Gem", Mystic),
            ("BingBong", Mystic), ("ScoutmasterSoul", Mystic), ("ScoutsHonor", Mystic),
            ("Warp Compass", Mystic), ("Cheat Compass", Mystic), ("WarpFungus", Mystic),
            ("Skull", Mystic),

            ("Mandrake_Hidden", Healing), ("Mandrake", Mystic), ("Bandages", Healing),
            ("FirstAidKit", Healing), ("Antidote", Healing), ("Cure-All", Healing),
            ("MedicinalRoot", Healing), ("AloeVera", Healing), ("HealingPuffShroom", Healing),
            ("Heat Pack", Healing), ("Sunscreen", Healing), ("HealingDart", Healing),

            ("RopeSpool", Movement), ("Anti-Rope Spool", Movement), ("RopeShooter", Movement),
            ("ChainShooter", Movement), ("ClimbingSpike", Movement), ("ClimbingChalk", Movement),
            ("Balloon", Movement), ("Glider", Movement), ("Parachute", Movement),
            ("Jetpack", Movement), ("Rocketpack", Movement), ("BounceShroom", Movement),
            ("CloudFungus", Movement), ("MagicBean", Movement), ("ScoutCannon", Movement),
            ("RescueHook", Movement), ("Parasol", Movement),

            ("Lantern", Tools), ("Torch", Tools), ("Flare", Tools), ("Candle", Tools),
            ("Compass", Tools), ("Pirate Compass", Tools), ("Binoculars", Tools),
            ("PortableStove", Tools), ("Flag_Plantable", Tools), ("Guidebook", Tools),
            ("Megaphone", Tools), ("Bugle", Tools), ("Passport", Tools),
            ("Backpack", Tools), ("Fannypack", Tools), ("Shell Big", Tools),

            ("RitualDagger", Weapons), ("Dynamite", Weapons), ("AntiZooka", Weapons),

            ("Snowball", Throw), ("Stone", Throw), ("Frisbee", Throw), ("Basketball", Throw),
            ("Warpsketball", Throw), ("CactusBall", Throw), ("Beehive", Throw),

            ("Berrynana Peel", Misc), ("Berrynana", Food), ("Clusterberry", Food),
            ("Apple Berry", Food), ("Kingberry", Food), ("Shroomberry", Food),
            ("Prickleberry", Food), ("Winterberry", Food), ("Pepper Berry", Food),
            ("Napberry", Food), ("Item_Coconut", Food), ("Item_Honeycomb", Food),
            ("Egg", Food), ("NestEgg", Food), ("Granola Bar", Food), ("TrailMix", Food),
            ("Marshmallow", Food), ("Glizzy", Food), ("Lollipop", Food), ("ScoutCookies", Food),
            ("FrogLegs", Food), ("Energy Drink", Food), ("Sports Drink", Food),
            ("FortifiedMilk", Food), ("Airplane Food", Food), ("Mushroom", Food),
        };
    }
}
