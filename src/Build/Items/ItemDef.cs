using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using LorviNex.Airport;
using UnityEngine;

namespace LorviNex.Build.Items
{
    // A player-made item. One object, because an item is exactly one carryable
    // thing that can also be eaten or thrown; its settings decide what it may do.
    internal sealed class ItemDef
    {
        /// <summary>
        /// Written into every saved file as "format"; a new value marks an incompatible layout.
        /// </summary>
        internal const string FormatId = "peakitem/1";

        // How it is used. There is always exactly one use, or none at all.
        internal const string Consume = "consume";
        internal const string Melee = "melee";
        internal const string Ranged = "ranged";
        internal const string Throw = "throw";
        internal const string None = "none";   // just a prop to hold, throw or collect
        /// <summary>
        /// UseKind treats any value outside this list as None.
        /// </summary>
        internal static readonly string[] Uses = { Consume, Melee, Ranged, Throw, None };

        // Held pose. front = in front of the body, onehand = one-handed, rifle = like a rifle;
        // or taken over from a vanilla item with the "game:" prefix.
        internal const string HoldFront = "front";
        internal const string HoldOneHand = "onehand";
        internal const string HoldRifle = "rifle";
        /// <summary>
        /// A hold of "game:Glider" borrows the Glider pose; "game:" alone counts as no borrowed
        /// pose.
        /// </summary>
        internal const string HoldGamePrefix = "game:";
        internal static readonly string[] Holds = { HoldFront, HoldOneHand, HoldRifle };

        [JsonProperty("format")]
        public string Format = FormatId;
        [JsonProperty("id")]
        public string Id = "";
        [JsonProperty("title")]
        public string Title = "";
        [JsonProperty("author")]
        public string Author = "";
        [JsonProperty("authorId")]
        public string AuthorId = "";
        [JsonProperty("description")]
        public string Description = "";
        [JsonProperty("category")]
        public string Category = ItemCategories.Misc;
        [JsonProperty("tags")]
        public List<string> Tags = new List<string>();
        [JsonProperty("created")]
        public string Created = "";
        [JsonProperty("modified")]
        public string Modified = "";
        [JsonProperty("revision")]
        public int Revision = 1;
        [JsonProperty("model")]
        public string Model = "";
        [JsonProperty("sourceAsset")]
        public string SourceAsset = "";
        [JsonProperty("look")]
        public ItemLook Look = new ItemLook();
        /// <summary>
        /// Saved holds outside Holds and without a prefab after "game:" are reset to front by
        /// Normalize.
        /// </summary>
        [JsonProperty("hold")]
        public string Hold = HoldFront;
        [JsonProperty("wear")]
        public string Wear = WearNone;
        /// <summary>
        /// Normalize clamps this to 0..4.
        /// </summary>
        [JsonProperty("weight")]
        public int Weight = 1;
        [JsonProperty("use")]
        public string Use = None;
        [JsonProperty("soundVolume")]
        public float SoundVolume = 1f;

        /// <summary>
        /// Optional sections are left out of the JSON when null, so plain items keep short files.
        /// </summary>
        [JsonProperty("origin", NullValueHandling = NullValueHandling.Ignore)]
        public AssetOrigin Origin;
        [JsonProperty("pack", NullValueHandling = NullValueHandling.Ignore)]
        public PackDef Pack;
        [JsonProperty("consume", NullValueHandling = NullValueHandling.Ignore)]
        public ConsumeDef ConsumeCfg;
        [JsonProperty("melee", NullValueHandling = NullValueHandling.Ignore)]
        public MeleeDef MeleeCfg;
        [JsonProperty("ranged", NullValueHandling = NullValueHandling.Ignore)]
        public RangedDef RangedCfg;
        [JsonProperty("throw", NullValueHandling = NullValueHandling.Ignore)]
        public ThrowDef ThrowCfg;
        [JsonProperty("light", NullValueHandling = NullValueHandling.Ignore)]
        public LightDef LightCfg;
        // What the item can DO: triggered abilities, including placing it in the world.
        [JsonProperty("abilities", NullValueHandling = NullValueHandling.Ignore)]
        public List<AbilityDef> Abilities;
        // What it gives, sometimes, to whoever breaks something with it.
        [JsonProperty("loot", NullValueHandling = NullValueHandling.Ignore)]
        public LootDef Loot;
        // Sound file per event.
        [JsonProperty("sounds", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Sounds;

        // Ways to carry it.
        internal const string WearNone = "none";
        internal const string WearJetpack = "jetpack";
        internal const string WearBackpack = "backpack";
        internal const string WearRocketpack = "rocketpack";
        internal const string WearFannypack = "fannypack";
        internal static readonly string[] Wears = { WearNone, WearBackpack, WearFannypack, WearJetpack, WearRocketpack };

        // The status fields an item can change.
        internal static readonly string[] StatusKeys =
        {
            "Hunger", "Injury", "Poison", "Cold", "Hot", "Drowsy", "Curse", "Spores",
        };

        /// <summary>
        /// Newtonsoft calls this by name; items worn in hand omit "wear" from the file.
        /// </summary>
        public bool ShouldSerializeWear() => Wear != WearNone;

        // A backpack and a fanny pack are just two flavours of sleeve + side pouches.
        internal bool HasPockets => Wear == WearBackpack || Wear == WearFannypack;

        // True when any ability places the item in the world.
        internal bool PlaceCannon => Abilities != null && Abilities.Any(a => a.Placed);

        // Borrows the held pose of a vanilla item such as "Bugle", "Glider" or "Parasol".
        internal bool HoldFromGame => Hold != null && Hold.StartsWith(HoldGamePrefix, StringComparison.Ordinal) && Hold.Length > HoldGamePrefix.Length;
        /// <summary>
        /// For "game:Parasol" this gives "Parasol"; null when no pose is borrowed.
        /// </summary>
        internal string HoldGamePrefab => HoldFromGame ? Hold.Substring(HoldGamePrefix.Length) : null;

        // Worn items, borrowed game poses and placed items ride in the template;
        // consumables never do.
        internal bool TemplatePose =>
            UseKind != Consume && (Wear != WearNone || HoldFromGame || PlaceCannon);

        // What it does is always one of the uses; Hold only, or whatever this
        // build does not know, is safely "none".
        internal string UseKind => Uses.Contains(Use) ? Use : None;

        // Settle the enums so a hand-edited file can never make the mod guess.
        internal ItemDef Normalize()
        {
            // An empty id is derived from the title, so renaming a title changes the id of items
            // saved without one.
            Id = WorkshopAssets.Slug(string.IsNullOrWhiteSpace(Id) ? Title : Id);
            Category = ItemCategories.Normalize(Category);
            Use = UseKind;
            // Exact, case-sensitive match; "Front" is reset to front, while any "game:" value with
            // a prefab is kept as written.
            if (!Holds.Contains(Hold) && !HoldFromGame) Hold = HoldFront;
            // Wear matches case-insensitively and is stored in its canonical lower-case form;
            // unknown values become none.
            Wear = Wears.FirstOrDefault(w => string.Equals(w, Wear, StringComparison.OrdinalIgnoreCase)) ?? WearNone;
            // Must run after Use is settled, since it depends on the normalised use.
            if (Use == Consume) Wear = WearNone;   // one job at a time: either eat it or pack it
            // Example: a weight of 7 becomes 4, and -2 becomes 0.
            Weight = Math.Max(0, Math.Min(4, Weight));
            // Drops null and blank tags and keeps only the first of duplicates that differ only in
            // case.
            Tags = (Tags ?? new List<string>()).Select(t => (t ?? "").Trim()).Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Look = (Look ?? new ItemLook()).Clamped();
            // Only the section for the current use is created and clamped; sections for other uses
            // stay as loaded.
            if (Use == Consume) ConsumeCfg = (ConsumeCfg ?? new ConsumeDef()).Clamped();
            if (Use == Melee) MeleeCfg = (MeleeCfg ?? new MeleeDef()).Clamped();
            if (Use == Ranged) RangedCfg = (RangedCfg ?? new RangedDef()).Clamped();
            if (Use == Throw) ThrowCfg = (ThrowCfg ?? new ThrowDef()).Clamped();
            if (Loot != null) Loot = Loot.Clamped();
            if (LightCfg != null) LightCfg = LightCfg.Clamped();
            // Must run before the PlaceCannon check below, which reads the cleaned list.
            Abilities = AbilityDef.CleanList(Abilities);
            // A placed item stands in the world; it takes no backpack shape.
            if (PlaceCannon) Wear = WearNone;
            // Pocket settings only mean something on a backpack or a fanny pack.
            Pack = HasPockets ? (Pack ?? new PackDef { Slots = Wear == WearFannypack ? 2 : 4 }).Clamped() : null;
            // Where charging is not allowed, downgrade "charge it" to "press"
            // rather than refusing, so the item still does something sensible.
            if (Abilities != null && !ChargeAllowed)
                foreach (var a in Abilities) if (a.On == "charge") a.On = "press";
            // Sounds: keep only known events, with trimmed file names.
            SoundVolume = ItemLook.Clamp(SoundVolume, 0f, 3f);
            // Events unknown to ItemSounds are dropped; a null file name becomes an empty string.
            if (Sounds != null)
                Sounds = Sounds.Where(kv => ItemSounds.Events.Contains(kv.Key))
                    .ToDictionary(kv => kv.Key, kv => (kv.Value ?? "").Trim());
            // Returns this so loading can chain the call.
            return this;
        }

        // Sound for an event: the item's own file, or its default when it keeps none.
        internal string SoundFor(string evt) =>
            Sounds != null && Sounds.TryGetValue(evt, out var v) ? v : ItemSounds.DefaultFor(this, evt);

        // A clean copy, so callers can edit it without touching the stored item.
        internal ItemDef Clone()
        {
            // Round-trips through JSON, so fields marked with JsonIgnore or null optional sections
            // are not carried over.
            string json = JsonConvert.SerializeObject(this);
            // Replace keeps the field initialisers' default lists and objects from being merged
            // with the loaded ones.
            return JsonConvert.DeserializeObject<ItemDef>(json,
                new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }

        internal static string UseText(string use)
        {
            switch (use)
            {
                case Consume: return Loc.Tr("Verbrauchen", "Consume");
                case Melee: return Loc.Tr("Nahkampf", "Melee");
                case Ranged: return Loc.Tr("Fernkampf", "Ranged");
                case Throw: return Loc.Tr("Werfen", "Throw");
                default: return Loc.Tr("Nur halten", "Hold only");
            }
        }

        // Whether any ability is bound to the primary action.
        internal bool AbilityOnPrimary => Abilities != null && Abilities.Any(a => a.UsesPrimary);

        // Charging is only allowed for items without a use of their own and for throwing.
        internal bool ChargeAllowed => UseKind == None || UseKind == Throw;

        /// <summary>
        /// One-line description for the chooser, joined with " · ".
        /// </summary>
        internal string Summary()
        {
            // The light text always ends the line when a light is set.
            string light = LightCfg != null ? " · " + LightCfg.Text() : "";
            // Pockets and abilities lead when the item has no use of its own.
            string triggers = Abilities != null && Abilities.Count > 0
                ? string.Join(" · ", Abilities.Select(a => a.Text())) : "";
            if (Pack != null)
            {
                string pack = Pack.Text(Wear);
                // Pockets come before abilities.
                triggers = triggers.Length > 0 ? pack + " · " + triggers : pack;
            }
            // For items without a use, pockets and abilities replace the use text entirely.
            if (triggers.Length > 0 && UseKind == None) return triggers + light;
            // A no-use item with only a light shows just the light text.
            if (LightCfg != null && UseKind == None) return LightCfg.Text();
            return SummaryUse() + (triggers.Length > 0 ? " · " + triggers : "") + light;
        }

        string SummaryUse()
        {
            switch (UseKind)
            {
                case Consume:
                {
                    // A missing section is described with defaults rather than failing.
                    var c = ConsumeCfg ?? new ConsumeDef();
                    var parts = new List<string>();
                    // Values within 0.001 of zero are treated as no change and left out.
                    foreach (var kv in c.Status.Where(kv => Math.Abs(kv.Value) > 0.001f))
                        parts.Add(StatusText(kv.Key, kv.Value));
                    if (c.ExtraStamina > 0.001f)
                        parts.Add(Loc.Tr("+" + Pct(c.ExtraStamina) + " Ausdauer", "+" + Pct(c.ExtraStamina) + " stamina"));
                    foreach (var e in c.Effects) parts.Add(e.Text());
                    // Any animation other than drink or heal reads as eating.
                    string verb = c.Anim == "drink" ? Loc.Tr("Trinken", "Drink")
                        : c.Anim == "heal" ? Loc.Tr("Anwenden", "Apply")
                        : Loc.Tr("Essen", "Eat");
                    return verb + (parts.Count > 0 ? ": " + string.Join(", ", parts) : "");
                }
                case Melee:
                {
                    var m = MeleeCfg ?? new MeleeDef();
                    return MeleeDef.MotionText(m.Motion) + " · " + HitText(m.Damage, m.Knockback, m.Fall, m.Status);
                }
                case Ranged:
                {
                    var r = RangedCfg ?? new RangedDef();
                    // A negative shot count means unlimited.
                    string shots = r.Shots < 0 ? Loc.Tr("unbegrenzt", "unlimited")
                        : Loc.Tr($"{r.Shots} Schuss", $"{r.Shots} shots");
                    return RangedDef.ProjectileText(r.Projectile) + " · " + HitText(r.Damage, r.Knockback, r.Fall, r.Status) + " · " + shots;
                }
                case Throw:
                {
                    var t = ThrowCfg ?? new ThrowDef();
                    return Loc.Tr("Werfen", "Throw") + (t.Explode ? Loc.Tr(" · explodiert", " · explodes") : "")
                        + " · " + HitText(t.Damage, t.Knockback, t.Fall, t.Status);
                }
                default: return Loc.Tr("Zum Halten, Werfen, Sammeln", "To hold, throw, collect");
            }
        }

        /// <summary>
        /// Sign is dropped and rounded to whole percent: -0.255 gives "26 %". Callers add the sign
        /// themselves.
        /// </summary>
        internal static string Pct(float v) => Math.Round(Math.Abs(v) * 100f).ToString(CultureInfo.InvariantCulture) + " %";

        // The damage plus everything else a hit applies. Shared by melee, ranged
        // and thrown items, whose fields have the same hit shape.
        internal static string HitText(float damage, float knockback, float fall, Dictionary<string, float> status)
        {
            var parts = new List<string>();
            // Damage is listed once here, so an Injury entry in the status map is skipped below to
            // avoid listing it twice.
            if (damage > 0.001f) parts.Add(Loc.Tr(Pct(damage) + " Verletzung", Pct(damage) + " injury"));
            foreach (var kv in (status ?? new Dictionary<string, float>()).Where(kv => kv.Value > 0.001f && kv.Key != "Injury"))
                parts.Add(StatusText(kv.Key, kv.Value));
            // Knockback up to 0.5 and knock-down up to 0.05 s are too small to mention.
            if (knockback > 0.5f) parts.Add(Loc.Tr($"Rückstoß {knockback:0}", $"knockback {knockback:0}"));
            if (fall > 0.05f) parts.Add(Loc.Tr($"wirft {fall:0.#} s um", $"knocks down {fall:0.#} s"));
            // A hit with nothing above the thresholds reads as no damage.
            return parts.Count > 0 ? string.Join(", ", parts) : Loc.Tr("kein Schaden", "no damage");
        }

        // What eating or using it does to one field. Negative means it helps, so a
        // healing item's Injury -25% is described as healing rather than hurting;
        // hunger has no healing counterpart and simply fills.
        internal static string StatusText(string status, float change)
        {
            string name = StatusName(status);
            if (change < 0f)
                return status == "Hunger"
                    ? Loc.Tr("stillt " + Pct(change) + " Hunger", "fills " + Pct(change) + " hunger")
                    : Loc.Tr("heilt " + Pct(change) + " " + name, "heals " + Pct(change) + " " + name);
            // A positive change of 0.1 gives "+10 %" followed by the field name.
            return "+" + Pct(change) + " " + name;
        }

        /// <summary>
        /// Unknown keys are shown as stored, untranslated.
        /// </summary>
        internal static string StatusName(string key)
        {
            switch (key)
            {
                case "Hunger": return Loc.Tr("Hunger", "hunger");
                case "Injury": return Loc.Tr("Verletzung", "injury");
                case "Poison": return Loc.Tr("Gift", "poison");
                case "Cold": return Loc.Tr("Kälte", "cold");
                case "Hot": return Loc.Tr("Hitze", "heat");
                case "Drowsy": return Loc.Tr("Müdigkeit", "drowsiness");
                case "Curse": return Loc.Tr("Fluch", "curse");
                case "Spores": return Loc.Tr("Sporen", "spores");
                default: return key;
            }
        }

        // Vanilla items whose hand pose can be borrowed by a player's own item.
        internal static readonly (string prefab, string de, string en)[] GameHolds =
        {
            ("Glider", "Gleiter (Arme hoch)", "Glider (arms up)"),
            ("Parasol", "Schirm", "Umbrella"),
            ("Lantern", "Laterne", "Lantern"),
            ("Torch", "Fackel", "Torch"),
            ("Balloon", "Ballon", "Balloon"),
            ("Bugle", "Signalhorn", "Bugle"),
            ("Frisbee", "Frisbee", "Frisbee"),
        };

        internal static string HoldText(string hold)
        {
            // Unlike HoldFromGame, a bare "game:" still goes here and shows an empty prefab.
            if (hold != null && hold.StartsWith(HoldGamePrefix, StringComparison.Ordinal))
                return GameHoldText(hold.Substring(HoldGamePrefix.Length));
            switch (hold)
            {
                case HoldOneHand: return Loc.Tr("Einhändig", "One-handed");
                case HoldRifle: return Loc.Tr("Wie ein Gewehr", "Like a rifle");
                default: return Loc.Tr("Vor dem Körper", "In front");
            }
        }

        internal static string GameHoldText(string prefab)
        {
            foreach (var (p, de, en) in GameHolds)
                if (p == prefab) return Loc.Tr("Wie " + de, "Like " + en);
            // Prefabs not listed in GameHolds show their raw name.
            return Loc.Tr("Wie im Spiel: ", "Like in the game: ") + prefab;
        }

        internal static string WearText(string wear)
        {
            switch (wear)
            {
                case WearJetpack: return Loc.Tr("Auf dem Rücken wie ein Jetpack", "On the back like a jetpack");
                case WearBackpack: return Loc.Tr("Auf dem Rücken wie ein Rucksack", "On the back like a backpack");
                case WearRocketpack: return Loc.Tr("Auf dem Rücken wie der Raketenrucksack", "On the back like the rocket pack");
                case WearFannypack: return Loc.Tr("Am Gürtel wie die Bauchtasche", "On the belt like the fanny pack");
                // Any unknown wear, including none, reads as carried in hand.
                default: return Loc.Tr("In der Hand / Tasche", "In hand / pocket");
            }
        }
    }
}
