/*
 * Plain Newtonsoft.Json data classes for server-spawned NPCs. They hold a type spec with its
 * combat, movement and look defaults, optional ranged, boss, drop and dialog blocks, and spawn and
 * prop placement records. Each field initializer is the value kept when its JSON key is absent.
 * Fields marked NullValueHandling.Ignore stay null when the key is absent or null, and are left
 * out on write while null. No logic runs here; the classes only carry parsed values.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorviNex.Format;

/// <summary>
/// Server spawned NPC (peakmap/1 "npcs").
/// </summary>
public sealed class NpcTypeSpec
{
    /// <summary>
    /// Named values for Faction. The Brain* and Body* constants below serve Brain and Body the same
    /// way, and the field defaults use Hostile, BrainMelee and BodyZombie. The fields are plain
    /// strings, so any other text still deserializes unchanged.
    /// </summary>
    public const string Hostile = "hostile";
    public const string Neutral = "neutral";
    public const string Friendly = "friendly";
    public const string BrainMelee = "melee";
    public const string BrainWander = "wander";
    public const string BrainIdle = "idle";
    public const string BrainPet = "pet";
    public const string BrainRanged = "ranged";
    public const string BodyZombie = "zombie";

    [JsonProperty("id")] public string Id = "gegner";
    [JsonProperty("name")] public string Name = "";
    [JsonProperty("body")] public string Body = BodyZombie;
    [JsonProperty("scale")] public float Scale = 1f;
    [JsonProperty("hp")] public float Hp = 100f;
    [JsonProperty("armor")] public float Armor;
    [JsonProperty("stun")] public float Stun;
    [JsonProperty("radius")] public float Radius;
    [JsonProperty("height")] public float Height;
    /// <summary>
    /// Null when the JSON has no anims key, so callers must check before reading. AnimFrom, Drops,
    /// Ranged, Boss and Dialog below follow the same rule.
    /// </summary>
    [JsonProperty("anims", NullValueHandling = NullValueHandling.Ignore)]
    public Dictionary<string, string> Anims;
    [JsonProperty("animFrom", NullValueHandling = NullValueHandling.Ignore)]
    public string AnimFrom;
    [JsonProperty("faction")] public string Faction = Hostile;
    [JsonProperty("brain")] public string Brain = BrainMelee;
    [JsonProperty("speed")] public float Speed = 3.5f;
    [JsonProperty("walkSpeed")] public float WalkSpeed = 1.4f;
    [JsonProperty("aggro")] public float Aggro = 16f;
    [JsonProperty("leash")] public float Leash = 45f;
    [JsonProperty("attackRange")] public float AttackRange = 1.7f;
    [JsonProperty("damage")] public float Damage = 15f;
    [JsonProperty("damageKind")] public string DamageKind = "injury";
    [JsonProperty("cooldown")] public float Cooldown = 1.4f;
    [JsonProperty("hitTime")] public float HitTime = 0.45f;
    [JsonProperty("knockback")] public float Knockback = 12f;
    [JsonProperty("climb")] public bool Climb = true;
    [JsonProperty("healthBar")] public bool HealthBar = true;
    [JsonProperty("follow")] public float Follow = 2.5f;
    [JsonProperty("petFights")] public bool PetFights = true;
    [JsonProperty("drops", NullValueHandling = NullValueHandling.Ignore)]
    public List<NpcDropSpec> Drops;
    [JsonProperty("ranged", NullValueHandling = NullValueHandling.Ignore)]
    public NpcRangedSpec Ranged;
    [JsonProperty("boss", NullValueHandling = NullValueHandling.Ignore)]
    public NpcBossSpec Boss;
    [JsonProperty("dialog", NullValueHandling = NullValueHandling.Ignore)]
    public DialogSpec Dialog;
}

/// <summary>
/// Projectile options nested under a type's ranged key. Deserialization leaves it null on any type
/// whose JSON has no such block, whatever that type's Brain says.
/// </summary>
public sealed class NpcRangedSpec
{
    [JsonProperty("projectile")] public string Projectile = "stone";
    [JsonProperty("element")] public string Element = "";
    [JsonProperty("speed")] public float Speed = 28f;
    [JsonProperty("gravity")] public float Gravity = 0.6f;
    [JsonProperty("range")] public float Range = 22f;
    [JsonProperty("keepAway")] public float KeepAway = 6f;
    [JsonProperty("spread")] public float Spread = 2.5f;
    [JsonProperty("scale")] public float Scale = 1f;
}

public sealed class NpcBossSpec
{
    /// <summary>Enrage unter diesem HP-Anteil; 0 = aus.</summary>
    [JsonProperty("enrageAt")] public float EnrageAt = 0.4f;
    /// <summary>Tempo-Faktor (Angriffe schneller, Sprints häufiger); 0/1 = aus.</summary>
    [JsonProperty("enrage")] public float Enrage = 1.4f;
    [JsonProperty("adds")]
    public string Adds = "";
    [JsonProperty("addsCount")] public int AddsCount = 3;
    /// <summary>
    /// Replace makes a JSON addsAt array overwrite the two defaults, so [0.5] yields {0.5}. Without
    /// it Json.NET would reuse the existing list and append, giving {0.66, 0.33, 0.5}.
    /// </summary>
    [JsonProperty("addsAt", ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<float> AddsAt = new List<float> { 0.66f, 0.33f };
}

public sealed class DialogSpec
{
    [JsonProperty("start")] public string Start = "start";
    /// <summary>
    /// Nodes starts empty and Json.NET appends the parsed nodes to it, so the result equals the
    /// JSON array. Start's default matches DialogNodeSpec.Id's default, so a single node without an
    /// id lines up with a dialog without a start.
    /// </summary>
    [JsonProperty("nodes")] public List<DialogNodeSpec> Nodes = new List<DialogNodeSpec>();
}

public sealed class DialogNodeSpec
{
    [JsonProperty("id")] public string Id = "start";
    [JsonProperty("text")] public string Text = "";
    [JsonProperty("textEn", NullValueHandling = NullValueHandling.Ignore)] public string TextEn;
    [JsonProperty("options")] public List<DialogOptionSpec> Options = new List<DialogOptionSpec>();
    [JsonProperty("if", NullValueHandling = NullValueHandling.Ignore)] public string If;
    [JsonProperty("else", NullValueHandling = NullValueHandling.Ignore)] public string Else;
}

public sealed class DialogOptionSpec
{
    [JsonProperty("text")] public string Text = "";
    [JsonProperty("textEn", NullValueHandling = NullValueHandling.Ignore)] public string TextEn;
    [JsonProperty("next")] public string Next = "";
    [JsonProperty("if", NullValueHandling = NullValueHandling.Ignore)] public string If;
    [JsonProperty("actions", NullValueHandling = NullValueHandling.Ignore)] public List<string> Actions;
}

public sealed class NpcDropSpec
{
    [JsonProperty("item")] public string Item = "";
    [JsonProperty("chance")] public float Chance = 1f;
    [JsonProperty("count")] public int Count = 1;
}

public sealed class NpcPropSpec
{
    /// <summary>
    /// Respawn, Count and Radius have the same defaults as in NpcSpawnSpec: 0, 1 and 2.
    /// </summary>
    [JsonProperty("respawn")] public float Respawn;
    [JsonProperty("wave")] public bool Wave;
    [JsonProperty("count")] public int Count = 1;
    [JsonProperty("radius")] public float Radius = 2f;
}

public sealed class NpcSpawnSpec
{
    [JsonProperty("type")] public string Type = "";
    /// <summary>
    /// Pos defaults to three zeros, but a JSON pos replaces the whole array at the length the file
    /// gives. Readers cannot assume three elements.
    /// </summary>
    [JsonProperty("pos")] public float[] Pos = new float[3];
    [JsonProperty("yaw")] public float Yaw;
    [JsonProperty("count")] public int Count = 1;
    [JsonProperty("radius")] public float Radius = 2f;
    [JsonProperty("respawn")] public float Respawn;
}
