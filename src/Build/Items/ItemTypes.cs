/*
 * Defines the JSON-backed settings for custom items: how an item sits on the character, and how it
 * acts as a consumable, melee weapon, ranged weapon, throwable, loot find, light or pack. Each
 * settings class has field defaults that apply when a JSON key is missing, and a Clamped method
 * that rewrites bad or out-of-range values on the same instance and returns it, so it can be
 * chained after deserialisation. ItemLook.Clamp is the float clamp they all share,
 * ConsumeDef.CleanStatus filters their status tables and EffectDef.Clamped normalises every effect
 * list. The static *Text helpers turn stored keys into display labels by passing a German and an
 * English string to Loc.Tr.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace LorviNex.Build.Items
{
    /// <summary>Where an item is worn/held on the character.</summary>
    internal sealed class ItemLook
    {
        [JsonProperty("scale")] public float Scale = 1f;
        [JsonProperty("offset")] public float[] Offset = { 0f, 0f, 0f };
        [JsonProperty("rotation")] public float[] Rotation = { 0f, 0f, 0f };
        [JsonProperty("autoCenter")] public bool AutoCenter = true;
        /// <summary>Where the left hand grips a two-handed one-piece weapon, relative to the right (x across, y up, z forward).</summary>
        [JsonProperty("handL", NullValueHandling = NullValueHandling.Ignore)] public float[] HandL = null;

        /// <summary>
        /// Normalises the placement and returns this. A scale of zero or below becomes 1 before
        /// clamping, so 0 or -2 gives 1. NaN skips that test, because NaN &lt;= 0 is false, and
        /// Clamp turns it into 0.01.
        /// </summary>
        internal ItemLook Clamped()
        {
            Scale = Clamp(Scale <= 0f ? 1f : Scale, 0.01f, 100f);
            Offset = Fix(Offset);
            Rotation = Fix(Rotation);
            // HandL keeps only its first three components, each held within -3 to 3. An array
            // shorter than three becomes null, and the Ignore setting then leaves it out of the
            // written JSON.
            if (HandL != null) HandL = HandL.Length >= 3 ? new[] { Clamp(HandL[0], -3f, 3f), Clamp(HandL[1], -3f, 3f), Clamp(HandL[2], -3f, 3f) } : null;
            return this;
        }

        /// <summary>
        /// Copies the first three components into a new array, so any extra entries are dropped.
        /// Null or shorter input becomes (0, 0, 0), which gives Offset and Rotation exactly three
        /// values after Clamped.
        /// </summary>
        private static float[] Fix(float[] v) { return v != null && v.Length >= 3 ? new[] { v[0], v[1], v[2] } : new float[3]; }

        /// <summary>
        /// Clamps v into the range min to max. NaN is mapped to min explicitly, because Math.Max
        /// and Math.Min would pass NaN through. Example: Clamp(150, 0.01, 100) gives 100, and
        /// Clamp(NaN, 5, 250) gives 5.
        /// </summary>
        internal static float Clamp(float v, float min, float max)
        {
            if (float.IsNaN(v)) return min;
            return Math.Max(min, Math.Min(max, v));
        }
    }

    /// <summary>How a consumable behaves: which action it plays and what it gives when used.</summary>
    internal sealed class ConsumeDef
    {
        [JsonProperty("anim")] public string Anim = "eat";
        [JsonProperty("time")] public float Time = 1.2f;
        [JsonProperty("portions")] public int Portions = 1;
        [JsonProperty("status")] public Dictionary<string, float> Status = new Dictionary<string, float> { { "Hunger", -0.2f } };
        [JsonProperty("effects")] public List<EffectDef> Effects = new List<EffectDef>();
        /// <summary>Extra stamina granted when used.</summary>
        [JsonProperty("extraStamina")] public float ExtraStamina = 0f;

        /// <summary>
        /// Normalises the consumable. Any anim other than drink or heal, null included, falls back
        /// to eat. Status values here may lie between -1 and 1, so a consumable can raise or lower
        /// a bar.
        /// </summary>
        internal ConsumeDef Clamped()
        {
            if (Anim != "drink" && Anim != "heal") Anim = "eat";
            Time = ItemLook.Clamp(Time, 0.1f, 15f);
            // Portions is an int, so it is bounded with Math rather than Clamp: 0 or a negative
            // count gives 1, and 50 gives 20.
            Portions = Math.Max(1, Math.Min(20, Portions));
            Status = CleanStatus(Status, -1f, 1f);
            ExtraStamina = ItemLook.Clamp(ExtraStamina, 0f, 1f);
            // Null entries are dropped first and the rest are normalised. Effects whose type was
            // not recognised come back with an empty Type and are removed, and only the first
            // eight that remain are kept. Example: [speed, null, foo, poison] ends as [speed,
            // poison].
            Effects = (Effects ?? new List<EffectDef>()).Where(e => e != null).Select(e => e.Clamped()).Where(e => e.Type.Length > 0).Take(8).ToList();
            return this;
        }

        /// <summary>
        /// Builds a new dictionary that holds only keys matching an entry of ItemDef.StatusKeys,
        /// ignoring case. The stored key takes the spelling from StatusKeys. If two source keys
        /// differ only in case, the later one in enumeration order overwrites the earlier one. A
        /// null source yields an empty dictionary.
        /// </summary>
        internal static Dictionary<string, float> CleanStatus(Dictionary<string, float> src, float min, float max)
        {
            var res = new Dictionary<string, float>();
            foreach (var kv in src ?? new Dictionary<string, float>())
            {
                string key = ItemDef.StatusKeys.FirstOrDefault(k => string.Equals(k, kv.Key, StringComparison.OrdinalIgnoreCase));
                // Values of magnitude 0.0005 or less are dropped as no-ops, and NaN is dropped
                // too, since Math.Abs(NaN) > 0.0005 is false. Every other value is clamped.
                // Example: 0.0003 is dropped, and -3 in a -1 to 1 range becomes -1. A negative
                // value in a 0 to 1 range passes the size test and is stored as 0.
                if (key != null && Math.Abs(kv.Value) > 0.0005f) res[key] = ItemLook.Clamp(kv.Value, min, max);
            }
            return res;
        }
    }

    /// <summary>A timed buff (or leftover ailment) a consumable applies.</summary>
    internal sealed class EffectDef
    {
        /// <summary>
        /// The accepted effect names. Clamped matches against this list ignoring case and stores
        /// the spelling given here, so "SPEED" is saved as "speed".
        /// </summary>
        internal static readonly string[] Types = { "speed", "infiniteStamina", "lowGravity", "invincible", "bonusStamina", "poison", "cold", "drowsy", "numb", "blind" };

        [JsonProperty("type")] public string Type = "";
        [JsonProperty("seconds")] public float Seconds = 10f;
        [JsonProperty("amount")] public float Amount = 0.5f;

        internal EffectDef Clamped()
        {
            // An unknown or null Type becomes the empty string, and each owner's Clamped uses that
            // to drop the effect.
            Type = Types.FirstOrDefault(t => string.Equals(t, Type, StringComparison.OrdinalIgnoreCase)) ?? "";
            Seconds = ItemLook.Clamp(Seconds, 0.5f, 600f);
            // Amount is ranged per type: speed allows -0.9 to 3, with negatives slowing;
            // lowGravity allows 1 to 3; poison, cold and drowsy allow 0.001 to 0.2; every other
            // type allows 0 to 1. Example: speed 5 becomes 3, and poison 0 becomes 0.001.
            Amount = Type == "speed" ? ItemLook.Clamp(Amount, -0.9f, 3f)
                   : Type == "lowGravity" ? ItemLook.Clamp(Amount, 1f, 3f)
                   : (Type == "poison" || Type == "cold" || Type == "drowsy") ? ItemLook.Clamp(Amount, 0.001f, 0.2f)
                   : ItemLook.Clamp(Amount, 0f, 1f);
            return this;
        }

        /// <summary>
        /// Maps a stored type to its display label. A type not listed is returned unchanged.
        /// </summary>
        internal static string TypeName(string type)
        {
            switch (type)
            {
                case "speed": return Loc.Tr("Tempo", "Speed");
                case "infiniteStamina": return Loc.Tr("Unendlich Ausdauer", "Infinite stamina");
                case "lowGravity": return Loc.Tr("Leichte Schwerkraft", "Low gravity");
                case "invincible": return Loc.Tr("Unverwundbar", "Invincible");
                case "bonusStamina": return Loc.Tr("Bonus-Ausdauer", "Bonus stamina");
                case "poison": return Loc.Tr("Gift über Zeit", "Poison over time");
                case "cold": return Loc.Tr("Kälte über Zeit", "Cold over time");
                case "drowsy": return Loc.Tr("Müdigkeit über Zeit", "Drowsiness over time");
                case "numb": return Loc.Tr("Taub (keine Anzeige)", "Numb (no bars)");
                case "blind": return Loc.Tr("Blind", "Blind");
                default: return type;
            }
        }

        /// <summary>Compact one-line description used in the inspector's effect list.</summary>
        internal string Text()
        {
            string name = TypeName(Type);
            // For speed, the amount is shown as a whole percentage. Example: -0.25 reads "slower
            // 25 %" and 0.5 reads "faster +50 %". The number is built into both strings before
            // they are passed to Loc.Tr.
            if (Type == "speed") name = Amount < 0f ? Loc.Tr("langsamer " + Math.Round(-Amount * 100f) + " %", "slower " + Math.Round(-Amount * 100f) + " %") : Loc.Tr("schneller +" + Math.Round(Amount * 100f) + " %", "faster +" + Math.Round(Amount * 100f) + " %");
            // Seconds are shown with no decimals, so a poison effect of 30.4 seconds reads "Poison
            // over time 30 s".
            return string.Format("{0} {1:0} s", name, Seconds);
        }
    }

    /// <summary>A melee weapon: a swung collider that deals damage, knockback and status on contact.</summary>
    internal sealed class MeleeDef
    {
        internal const string Stab = "stab";
        internal const string Slash = "slash";
        internal const string Swing = "swing";
        internal static readonly string[] Motions = { Stab, Slash, Swing };

        [JsonProperty("motion")] public string Motion = Slash;
        [JsonProperty("damage")] public float Damage = 0.12f;
        [JsonProperty("knockback")] public float Knockback = 15f;
        [JsonProperty("fall")] public float Fall = 0f;          // fall seconds applied on hit
        [JsonProperty("range")] public float Range = 2.2f;      // reach in metres
        [JsonProperty("cooldown")] public float Cooldown = 0.7f; // seconds between swings
        [JsonProperty("status")] public Dictionary<string, float> Status = new Dictionary<string, float>();
        [JsonProperty("effects")] public List<EffectDef> Effects = new List<EffectDef>();

        internal MeleeDef Clamped()
        {
            // Motion is matched case-sensitively, unlike effect types, so "Stab" or null falls
            // back to slash.
            if (!Motions.Contains(Motion)) Motion = Slash;
            Damage = ItemLook.Clamp(Damage, 0f, 1f);
            Knockback = ItemLook.Clamp(Knockback, 0f, 80f);
            Fall = ItemLook.Clamp(Fall, 0f, 6f);
            Range = ItemLook.Clamp(Range, 0.8f, 5f);
            Cooldown = ItemLook.Clamp(Cooldown, 0.2f, 5f);
            // Weapon status is limited to 0 to 1, so a hit can only push a bar upward.
            Status = ConsumeDef.CleanStatus(Status, 0f, 1f);
            // After normalisation and the removal of unrecognised types, at most six effects are
            // kept.
            Effects = (Effects ?? new List<EffectDef>()).Select(e => e.Clamped()).Where(e => e.Type.Length > 0).Take(6).ToList();
            return this;
        }

        internal static string MotionText(string m)
        {
            // Any motion not listed, null included, is labelled Slash, which matches the fallback
            // in Clamped.
            switch (m) { case Stab: return Loc.Tr("Stechen", "Stab"); case Swing: return Loc.Tr("Schwingen", "Swing"); default: return Loc.Tr("Schneiden", "Slash"); }
        }
    }

    /// <summary>Ranged weapon: a bow/slingshot, a firearm or a spell wand. It spawns a real projectile.</summary>
    internal sealed class RangedDef
    {
        internal const string Arrow = "arrow";
        internal const string Bullet = "bullet";
        internal const string Stone = "stone";
        internal const string Bolt = "bolt";
        internal const string Spell = "spell";
        /// <summary>
        /// Model is a constant declared further down. Constants are compile-time values, so the
        /// array still holds "model" whatever the declaration order.
        /// </summary>
        internal static readonly string[] Projectiles = { Arrow, Bullet, Bolt, Stone, Spell, Model };
        // Where the shot looks like it starts / how it visibly ends.
        internal static readonly string[] Muzzles = { Auto, None, MuzzleFlash, MuzzleSmoke, MuzzleSparks, MuzzleMagic };
        /// <summary>
        /// Both lists share auto and none, and the strings "sparks" and "magic" appear in each.
        /// MuzzleSparks therefore equals ImpactSparks, and MuzzleMagic equals ImpactMagic.
        /// </summary>
        internal static readonly string[] Impacts = { Auto, None, ImpactDust, ImpactSparks, ImpactMagic, ImpactBlast };
        internal const string Model = "model";
        internal const string Auto = "auto";
        internal const string None = "none";
        internal const string MuzzleFlash = "flash";
        internal const string MuzzleSmoke = "smoke";
        internal const string MuzzleSparks = "sparks";
        internal const string MuzzleMagic = "magic";
        internal const string ImpactDust = "dust";
        internal const string ImpactSparks = "sparks";
        internal const string ImpactMagic = "magic";
        internal const string ImpactBlast = "blast";

        /// <summary>
        /// Optional HTML colour string. Null means no colour is set, and the Ignore setting keeps
        /// null out of the written JSON.
        /// </summary>
        [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)] public string Color = null;
        /// <summary>Muzzle point relative to the weapon (x, y, z).</summary>
        [JsonProperty("muzzlePos", NullValueHandling = NullValueHandling.Ignore)] public float[] MuzzlePos = null;
        [JsonProperty("projectile")] public string Projectile = Arrow;
        [JsonProperty("projectileModel")] public string ProjectileModel = ""; // mod asset, used when Projectile == model
        [JsonProperty("projectileScale")] public float ProjectileScale = 1f;
        /// <summary>Elemental flavour for spells (fire, frost, arcane, ...). Empty keeps them neutral.</summary>
        [JsonProperty("element")] public string Element = "";
        /// <summary>The flash where the shot starts; Auto lets a bullet flash, a spell or elemental shot burst magically and every other shot show nothing.</summary>
        [JsonProperty("muzzle")] public string Muzzle = Auto;
        /// <summary>The visible end of the shot; Auto picks one from the projectile.</summary>
        [JsonProperty("impact")] public string Impact = Auto;
        [JsonProperty("speed")] public float Speed = 45f;
        [JsonProperty("gravity")] public float Gravity = 1f;
        [JsonProperty("damage")] public float Damage = 0.15f;
        [JsonProperty("knockback")] public float Knockback = 8f;
        [JsonProperty("fall")] public float Fall = 0f;
        [JsonProperty("cooldown")] public float Cooldown = 0.6f;
        [JsonProperty("shots")] public int Shots = 12;   // -1 = infinite
        [JsonProperty("breakWhenEmpty")] public bool BreakWhenEmpty = false; // the weapon is used up with its last shot
        [JsonProperty("status")] public Dictionary<string, float> Status = new Dictionary<string, float>();
        [JsonProperty("effects")] public List<EffectDef> Effects = new List<EffectDef>();

        // ---- Firearm traits (all default to "not a firearm") -------------------
        [JsonProperty("reserve")] public int Reserve = -1;     // carried ammo besides the mag; -1 = infinite
        [JsonProperty("reload")] public float Reload = 2f;     // seconds to reload
        [JsonProperty("charge")] public float Charge = 0f;     // seconds to draw; 0 = instant shot
        [JsonProperty("pellets")] public int Pellets = 1;      // shotgun pellets; 1 = single shot
        [JsonProperty("spread")] public float Spread = 0f;     // total cone in degrees
        [JsonProperty("recoil")] public float Recoil = 0f;     // degrees the aim kicks up per shot
        [JsonProperty("headshot")] public float Headshot = 1f; // damage multiplier on a head hit
        [JsonProperty("auto")] public bool Automatic = false;   // full-auto (hold the button)
        [JsonProperty("magazine")] public int Magazine = 0;    // rounds before a reload; 0 = no reload
        [JsonProperty("zoom")] public float Zoom = 0f;         // aim zoom; 0 = no aiming
        [JsonProperty("moveSpread")] public float MoveSpread = 0f; // extra spread while moving
        [JsonProperty("kick")] public float Kick = 0f;         // how hard each shot kicks the view up

        /// <summary>
        /// Normalises the ranged settings in a deliberate order. Projectile comes first, because
        /// the model fallback and the spell default depend on it. Element is settled before the
        /// spell default is applied. Automatic is decided last, from the already clamped Charge.
        /// </summary>
        internal RangedDef Clamped()
        {
            // Matching is case-sensitive, so an unknown or null projectile becomes arrow. A model
            // projectile with a blank ProjectileModel also falls back to arrow.
            if (!Projectiles.Contains(Projectile)) Projectile = Arrow;
            if (Projectile == Model && string.IsNullOrWhiteSpace(ProjectileModel)) Projectile = Arrow; // nothing to load
            // Element is kept, lower-cased, only when ForgeVfx.Find returns something for it;
            // otherwise it is cleared. Because this runs before the spell check, a spell with an
            // unrecognised element ends up as fire.
            Element = ForgeVfx.Find(Element) != null ? Element.ToLowerInvariant() : "";
            if (Projectile == Spell && Element.Length == 0) Element = "fire"; // new spells burn unless told otherwise
            // A colour that ColorUtility cannot parse as HTML becomes null, and so does a blank
            // one. A valid colour is stored as written, untrimmed, because only the parse sees the
            // trimmed text.
            if (!string.IsNullOrWhiteSpace(Color) && !ColorUtility.TryParseHtmlString(Color.Trim(), out _)) Color = null;
            if (string.IsNullOrWhiteSpace(Color)) Color = null;
            if (!Muzzles.Contains(Muzzle)) Muzzle = Auto;
            if (!Impacts.Contains(Impact)) Impact = Auto;
            // A muzzle position with fewer than three values is discarded, and a longer one is
            // kept as it is.
            if (MuzzlePos != null && MuzzlePos.Length < 3) MuzzlePos = null;
            ProjectileScale = ItemLook.Clamp(ProjectileScale, 0.05f, 20f);
            Speed = ItemLook.Clamp(Speed, 5f, 250f);
            Gravity = ItemLook.Clamp(Gravity, 0f, 3f);
            Damage = ItemLook.Clamp(Damage, 0f, 1f);
            Knockback = ItemLook.Clamp(Knockback, 0f, 80f);
            Fall = ItemLook.Clamp(Fall, 0f, 6f);
            Cooldown = ItemLook.Clamp(Cooldown, 0.05f, 10f);
            // Any negative shot count means infinite and is stored as -1; otherwise 0 becomes 1
            // and 1500 becomes 999. Reserve also maps negatives to -1 but has no lower bound of 1,
            // so 0 stays 0.
            Shots = Shots < 0 ? -1 : Math.Max(1, Math.Min(999, Shots));
            Reserve = Reserve < 0 ? -1 : Math.Min(9999, Reserve);
            Reload = ItemLook.Clamp(Reload, 0.1f, 10f);
            Charge = ItemLook.Clamp(Charge, 0f, 5f);
            Pellets = Math.Max(1, Math.Min(24, Pellets));
            Spread = ItemLook.Clamp(Spread, 0f, 30f);
            Recoil = ItemLook.Clamp(Recoil, 0f, 60f);
            Headshot = ItemLook.Clamp(Headshot, 1f, 10f);
            Magazine = Math.Max(0, Math.Min(500, Magazine));
            // Any value below 1.1, including 1, turns aiming off by storing 0. Example: 1.05 gives
            // 0 and 20 gives 12. NaN fails the < 1.1 test, and Clamp then turns it into 1.1.
            Zoom = Zoom < 1.1f ? 0f : ItemLook.Clamp(Zoom, 1.1f, 12f); // 0 means "not aimable"
            MoveSpread = ItemLook.Clamp(MoveSpread, 0f, 30f);
            Kick = ItemLook.Clamp(Kick, 0f, 15f);
            if (Charge > 0f) Automatic = false; // hold-to-draw is single-shot to release
            Status = ConsumeDef.CleanStatus(Status, 0f, 1f);
            Effects = (Effects ?? new List<EffectDef>()).Select(e => e.Clamped()).Where(e => e.Type.Length > 0).Take(6).ToList();
            return this;
        }

        /// <summary>
        /// Makes an independent copy by writing the object to JSON and reading it back.
        /// ObjectCreationHandling.Replace makes the reader create new lists, dictionaries and
        /// arrays instead of filling the ones the field initialisers made, so the copy holds
        /// exactly the serialised entries. EffectiveMuzzle and EffectiveImpact are not stored,
        /// because they are computed from the copied fields.
        /// </summary>
        internal RangedDef Clone()
        {
            return JsonConvert.DeserializeObject<RangedDef>(JsonConvert.SerializeObject(this),
                new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }

        /// <summary>The muzzle effect when set to Auto: a gun flashes, a spell or elemental shot bursts magically, anything else shows nothing.</summary>
        internal string EffectiveMuzzle
        {
            // An explicit non-auto Muzzle is returned unchanged. With auto, a bullet gives flash,
            // a spell or any shot with a non-empty Element gives magic, and a plain arrow or stone
            // gives none.
            get { return Muzzle != Auto ? Muzzle : Projectile == Bullet ? MuzzleFlash : (Projectile == Spell || Element.Length > 0 ? MuzzleMagic : None); }
        }

        /// <summary>The impact effect when set to Auto: spells and elemental shots stay magical, a bullet sparks, anything else raises dust.</summary>
        internal string EffectiveImpact
        {
            // Here an element outranks bullet, which is the reverse of the muzzle order. A bullet
            // with an element therefore gets a gun flash at the muzzle but a magic impact.
            get { return Impact != Auto ? Impact : Projectile == Spell || Element.Length > 0 ? ImpactMagic : Projectile == Bullet ? ImpactSparks : ImpactDust; }
        }

        internal static string MuzzleText(string m)
        {
            // Any value not listed, auto and unknown keys included, gets the Automatic label.
            switch (m) { case None: return Loc.Tr("Keins", "None"); case MuzzleFlash: return Loc.Tr("Gewehr-Blitz", "Gun flash"); case MuzzleSmoke: return Loc.Tr("Rauch", "Smoke"); case MuzzleSparks: return Loc.Tr("Funken", "Sparks"); case MuzzleMagic: return Loc.Tr("Magischer Ausbruch", "Magic burst"); default: return Loc.Tr("Automatisch", "Automatic"); }
        }

        internal static string ImpactText(string m)
        {
            switch (m) { case None: return Loc.Tr("Keiner", "None"); case ImpactDust: return Loc.Tr("Staub", "Dust"); case ImpactSparks: return Loc.Tr("Funken", "Sparks"); case ImpactMagic: return Loc.Tr("Magisch", "Magic"); case ImpactBlast: return Loc.Tr("Explosion (nur Optik)", "Explosion (visual only)"); default: return Loc.Tr("Automatisch", "Automatic"); }
        }

        internal static string ProjectileText(string p)
        {
            // Any value not listed, arrow included, is labelled Arrows, which matches the arrow
            // fallback in Clamped.
            switch (p) { case Bullet: return Loc.Tr("Kugeln", "Bullets"); case Spell: return Loc.Tr("Zauber", "Spell"); case Bolt: return Loc.Tr("Bolzen", "Bolts"); case Stone: return Loc.Tr("Steine", "Stones"); case Model: return Loc.Tr("Eigenes Geschoss", "Custom projectile"); default: return Loc.Tr("Pfeile", "Arrows"); }
        }
    }

    /// <summary>Throwable: a grabbable rigidbody that hits on impact (and can blow up).</summary>
    internal sealed class ThrowDef
    {
        [JsonProperty("damage")] public float Damage = 0.1f;
        [JsonProperty("knockback")] public float Knockback = 12f;
        [JsonProperty("fall")] public float Fall = 1f;
        [JsonProperty("force")] public float Force = 1.2f;
        [JsonProperty("breakOnHit")] public bool BreakOnHit = false;
        [JsonProperty("explode")] public bool Explode = false;
        [JsonProperty("status")] public Dictionary<string, float> Status = new Dictionary<string, float>();
        [JsonProperty("effects")] public List<EffectDef> Effects = new List<EffectDef>();

        /// <summary>
        /// Throwables have no kind field to validate, so only the numbers, status and effects are
        /// normalised. The throw force is held between 0.2 and 4.
        /// </summary>
        internal ThrowDef Clamped()
        {
            Damage = ItemLook.Clamp(Damage, 0f, 1f);
            Knockback = ItemLook.Clamp(Knockback, 0f, 80f);
            Fall = ItemLook.Clamp(Fall, 0f, 6f);
            Force = ItemLook.Clamp(Force, 0.2f, 4f);
            Status = ConsumeDef.CleanStatus(Status, 0f, 1f);
            Effects = (Effects ?? new List<EffectDef>()).Select(e => e.Clamped()).Where(e => e.Type.Length > 0).Take(6).ToList();
            return this;
        }
    }

    /// <summary>Where a custom item shows up as a loot find inside luggage.</summary>
    internal sealed class LootDef
    {
        /// <summary>
        /// Rarity names in the spelling Clamped stores. An unrecognised or null rarity becomes
        /// Common.
        /// </summary>
        internal static readonly string[] Rarities = { "Common", "Uncommon", "Rare", "Epic", "Legendary", "Mythic" };
        internal static readonly string[] LuggagePools = { "LuggageBeach", "LuggageJungle", "LuggageTundra", "LuggageCaldera", "LuggageMesa", "LuggageRoots", "LuggageAncient", "LuggageClimber" };

        [JsonProperty("rarity")] public string Rarity = "Common";
        [JsonProperty("pools")] public List<string> Pools = new List<string>();

        internal LootDef Clamped()
        {
            Rarity = Rarities.FirstOrDefault(r => string.Equals(r, Rarity, StringComparison.OrdinalIgnoreCase)) ?? "Common";
            // The valid pool names come from the SpawnPool enum names. Each entry is matched
            // ignoring case and stored in the enum's spelling. Unknown and null entries are
            // dropped, and duplicates are removed after matching, so two spellings of one name
            // collapse to a single entry.
            var all = Enum.GetNames(typeof(SpawnPool));
            Pools = (Pools ?? new List<string>()).Select(p => all.FirstOrDefault(n => string.Equals(n, p, StringComparison.OrdinalIgnoreCase))).Where(p => p != null).Distinct().ToList();
            return this;
        }

        internal static string RarityText(string r)
        {
            // Any value not listed, Common included, is labelled Common.
            switch (r) { case "Uncommon": return Loc.Tr("Ungewöhnlich", "Uncommon"); case "Rare": return Loc.Tr("Selten", "Rare"); case "Epic": return Loc.Tr("Episch", "Epic"); case "Legendary": return Loc.Tr("Legendär", "Legendary"); case "Mythic": return Loc.Tr("Mythisch", "Mythic"); default: return Loc.Tr("Häufig", "Common"); }
        }

        internal static string PoolText(string p)
        {
            // A pool not listed is shown by its raw name.
            switch (p) { case "LuggageBeach": return Loc.Tr("Koffer Strand", "Beach luggage"); case "LuggageJungle": return Loc.Tr("Koffer Tropen", "Tropics luggage"); case "LuggageTundra": return Loc.Tr("Koffer Alpen", "Alpine luggage"); case "LuggageCaldera": return Loc.Tr("Koffer Caldera", "Caldera luggage"); case "LuggageMesa": return Loc.Tr("Koffer Mesa", "Mesa luggage"); case "LuggageRoots": return Loc.Tr("Koffer Wurzeln", "Roots luggage"); case "LuggageAncient": return Loc.Tr("Uralter Koffer", "Ancient luggage"); case "LuggageClimber": return Loc.Tr("Kletterer-Koffer", "Climber luggage"); default: return p; }
        }
    }

    /// <summary>A torch (or lantern): a light that is switched on or always on, optionally running on a battery.</summary>
    internal sealed class LightDef
    {
        internal const string Spot = "spot";
        internal const string Point = "point";
        internal const string Toggle = "toggle";
        internal const string Always = "always";

        [JsonProperty("type")] public string Type = Spot;
        [JsonProperty("mode")] public string Mode = Toggle;
        [JsonProperty("range")] public float Range = 30f;
        [JsonProperty("angle")] public float Angle = 50f;
        [JsonProperty("intensity")] public float Intensity = 4f;
        [JsonProperty("color")] public string Color = "#fff1d6";
        [JsonProperty("shadows")] public bool Shadows = true;
        [JsonProperty("battery")] public float Battery = -1f; // seconds of light; -1 = no battery
        [JsonProperty("beam")] public float Beam = 0.7f;
        [JsonProperty("dust")] public float Dust = 0.5f;
        [JsonProperty("pos", NullValueHandling = NullValueHandling.Ignore)] public float[] Pos = null;
        [JsonProperty("flicker")] public float Flicker = 0f;
        [JsonProperty("startOn")] public bool StartOn = false;

        internal LightDef Clamped()
        {
            // Type and Mode accept only exact matches. Anything else, null included, becomes spot
            // and toggle.
            Type = Type == Point ? Point : Spot;
            Mode = Mode == Always ? Always : Toggle;
            Range = ItemLook.Clamp(Range, 1f, 120f);
            Angle = ItemLook.Clamp(Angle, 5f, 150f);
            Intensity = ItemLook.Clamp(Intensity, 0.1f, 50f);
            // An unusable light colour resets to the warm default instead of becoming null as it
            // does in RangedDef, so a light always has a colour.
            if (string.IsNullOrWhiteSpace(Color) || !ColorUtility.TryParseHtmlString(Color.Trim(), out _)) Color = "#fff1d6";
            // A negative battery means no battery and is stored as -1. Any other value, 0
            // included, becomes at least 5 seconds, and 36000 seconds is the upper limit.
            Battery = Battery < 0f ? -1f : ItemLook.Clamp(Battery, 5f, 36000f);
            Flicker = ItemLook.Clamp(Flicker, 0f, 1f);
            Beam = ItemLook.Clamp(Beam, 0f, 1f);
            Dust = ItemLook.Clamp(Dust, 0f, 1f);
            if (Pos != null && Pos.Length < 3) Pos = null;
            return this;
        }

        internal string Text()
        {
            string kind = Type == Point ? Loc.Tr("Licht rundum", "Light all around") : Loc.Tr("Lichtkegel " + Angle.ToString("0") + "°", "Light cone " + Angle.ToString("0") + "°");
            // Battery time is shown in minutes with at most one decimal, so 90 seconds reads "1.5
            // min". Without a battery, nothing is added.
            string battery = Battery < 0f ? "" : Loc.Tr(" · Batterie " + (Battery / 60f).ToString("0.#") + " min", " · battery " + (Battery / 60f).ToString("0.#") + " min");
            // Example: a spot light with a 50° angle, a 30 m range and no battery reads "Light
            // cone 50° · 30 m".
            return kind + " · " + Range.ToString("0") + " m" + battery;
        }
    }

    /// <summary>A backpack or fanny pack: extra bag space for the wearer.</summary>
    internal sealed class PackDef
    {
        /// <summary>Share of the contents' weight the wearer carries: 0 = none, 1 = full.</summary>
        [JsonProperty("carry")] public float Carry = 1f;
        [JsonProperty("show")] public bool Show = true;

        [JsonProperty("slots")] public int Slots = 4;
        /// <summary>
        /// Slots is kept between 1 and 4, and Carry between 0 and 1. A NaN carry becomes 0, which
        /// means the wearer carries none of the contents' weight.
        /// </summary>
        internal PackDef Clamped()
        {
            Slots = Math.Max(1, Math.Min(4, Slots));
            Carry = ItemLook.Clamp(Carry, 0f, 1f);
            return this;
        }

        internal string Text(string wear)
        {
            // Only the wear value fannypack gives the Fanny pack name. Any other value, null
            // included, is called Backpack.
            string name = wear == "fannypack" ? Loc.Tr("Bauchtasche", "Fanny pack") : Loc.Tr("Rucksack", "Backpack");
            // The slot word follows the count. Example: 1 reads "Backpack with 1 slot", and 3
            // reads "Backpack with 3 slots".
            string text = Loc.Tr(name + " mit " + Slots + " " + (Slots == 1 ? "Platz" : "Plätzen"), name + " with " + Slots + " " + (Slots == 1 ? "slot" : "slots"));
            // The weight note is added only when Carry is below 0.995, so values that close to 1
            // count as full weight. The percentage text comes from ItemDef.Pct.
            if (Carry < 0.995f) text += Loc.Tr(", Inhalt wiegt " + ItemDef.Pct(Carry), ", contents weigh " + ItemDef.Pct(Carry));
            return text;
        }
    }
}
