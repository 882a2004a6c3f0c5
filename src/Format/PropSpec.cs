using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;

namespace LorviNex.Format;

/// <summary>
/// One placed object (peakmap/1 "props"): a prefab at a pose, with optional behaviour blocks.
/// Every optional block is left out of the output while null.
/// </summary>
public sealed class PropSpec
{
    [JsonProperty("prefab")] public string Prefab = "";

    /// <summary>
    /// Like RockSpec: -1 (no compartment) is left out of saved JSON and set again when the key is
    /// missing on load.
    /// </summary>
    [JsonProperty("segment", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate), DefaultValue(-1)]
    public int Segment = -1;

    [JsonProperty("alsoIn", NullValueHandling = NullValueHandling.Ignore)] public List<int> AlsoIn;
    [JsonProperty("ebene")] public int Ebene;
    [JsonProperty("group")] public string Group = "";

    /// <summary>x, y, z; rot in degrees; scale per axis.</summary>
    [JsonProperty("pos")] public float[] Pos = new float[3];
    [JsonProperty("rot")] public float[] Rot = new float[3];
    [JsonProperty("scale")] public float[] Scale = { 1f, 1f, 1f };

    [JsonProperty("snapToGround")] public bool SnapToGround;

    /// <summary>Keep the prefab's own generation steps (enemies, loot, mushrooms).</summary>
    [JsonProperty("nestedGeneration")] public bool NestedGeneration;

    [JsonProperty("material", NullValueHandling = NullValueHandling.Ignore)] public string Material;
    [JsonProperty("surface", NullValueHandling = NullValueHandling.Ignore)] public string Surface;
    [JsonProperty("layer", NullValueHandling = NullValueHandling.Ignore)] public string Layer;
    [JsonProperty("bark", NullValueHandling = NullValueHandling.Ignore)] public string Bark;
    [JsonProperty("look", NullValueHandling = NullValueHandling.Ignore)] public LookSpec Look;

    /// <summary>False = no collider; null = the prefab's own.</summary>
    [JsonProperty("solid", NullValueHandling = NullValueHandling.Ignore)] public bool? Solid;

    /// <summary>Flag condition under which the object is shown.</summary>
    [JsonProperty("when", NullValueHandling = NullValueHandling.Ignore)] public string When;

    /// <summary>Key in the map's "units": moves and turns together with that unit.</summary>
    [JsonProperty("unit", NullValueHandling = NullValueHandling.Ignore)] public string Unit;

    /// <summary>Fixed content of a luggage; wins over <see cref="Loot"/>.</summary>
    [JsonProperty("items", NullValueHandling = NullValueHandling.Ignore)] public string[] Items;

    [JsonProperty("loot", NullValueHandling = NullValueHandling.Ignore)] public LootSpec Loot;
    [JsonProperty("emit", NullValueHandling = NullValueHandling.Ignore)] public EmitSpec Emit;
    [JsonProperty("interact", NullValueHandling = NullValueHandling.Ignore)] public InteractSpec Interact;
    [JsonProperty("motion", NullValueHandling = NullValueHandling.Ignore)] public MotionSpec Motion;
    [JsonProperty("planet", NullValueHandling = NullValueHandling.Ignore)] public PlanetSpec Planet;
    [JsonProperty("npc", NullValueHandling = NullValueHandling.Ignore)] public NpcPropSpec Npc;
    [JsonProperty("burn", NullValueHandling = NullValueHandling.Ignore)] public BurnSpec Burn;
    [JsonProperty("shaky", NullValueHandling = NullValueHandling.Ignore)] public ShakySpec Shaky;
    [JsonProperty("launch", NullValueHandling = NullValueHandling.Ignore)] public LaunchSpec Launch;

    /// <summary>
    /// Every item this object can hold: its fixed items and the entries of its own loot pool
    /// (trimmed, without "nothing"). Never null; a shared pool's items are not included.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<string> ContentItems
    {
        get
        {
            var own = Items ?? Array.Empty<string>();
            var pool = Loot?.Pool ?? new List<LootEntry>();
            return own.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.Trim())
                .Concat(pool.Where(e => e != null && !e.IsNothing).Select(e => e.Item.Trim()));
        }
    }
}

/// <summary>What a hit does to a player: push, knock over, hurt.</summary>
public sealed class HitSpec
{
    /// <summary>Push speed away from the object.</summary>
    [JsonProperty("knockback")] public float Knockback;

    /// <summary>Seconds the player falls over.</summary>
    [JsonProperty("fall")] public float Fall;

    /// <summary>Share of the status bar added per hit.</summary>
    [JsonProperty("damage")] public float Damage;

    /// <summary>Status the damage goes to; null = injury.</summary>
    [JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)] public string Kind;

    /// <summary>The damage clamped to 0..1; NaN counts as none.</summary>
    [JsonIgnore] public float EffectiveDamage => float.IsNaN(Damage) ? 0f : Math.Clamp(Damage, 0f, 1f);

    [JsonIgnore] public string EffectiveKind => string.IsNullOrWhiteSpace(Kind) ? "injury" : Kind.Trim();
}

/// <summary>
/// Launch pad or cannon values. Unset values (null) take the launcher's defaults, so a file only
/// carries what the author changed.
/// </summary>
public sealed class LaunchSpec
{
    [JsonProperty("force")] public float Force = 25f;

    /// <summary>Degrees from forward towards up; null = 45 for a cannon, 90 for a pad.</summary>
    [JsonProperty("angle", NullValueHandling = NullValueHandling.Ignore)] public float? Angle;

    /// <summary>Seconds flying tumbled; null = 1 for a cannon, 0.5 otherwise.</summary>
    [JsonProperty("ragdoll", NullValueHandling = NullValueHandling.Ignore)] public float? Ragdoll;

    /// <summary>Tumble until landing; null = true.</summary>
    [JsonProperty("untilLanding", NullValueHandling = NullValueHandling.Ignore)] public bool? UntilLanding;

    /// <summary>Gravity factor in flight; null = 1.</summary>
    [JsonProperty("flightGravity", NullValueHandling = NullValueHandling.Ignore)] public float? FlightGravity;

    /// <summary>Steering in the air; null = 0.</summary>
    [JsonProperty("airControl", NullValueHandling = NullValueHandling.Ignore)] public float? AirControl;

    /// <summary>Seconds without fall damage after landing; null = 3.</summary>
    [JsonProperty("fallProtect", NullValueHandling = NullValueHandling.Ignore)] public float? FallProtect;

    /// <summary>Cannon fuse in seconds; null = 3.</summary>
    [JsonProperty("fuse", NullValueHandling = NullValueHandling.Ignore)] public float? Fuse;
}

/// <summary>
/// Shakes when stood on or climbed and then falls or crumbles, for all players at once. Unset
/// values (null) take the defaults: 2 s delay, 5 cm shake, falls, does not come back.
/// </summary>
public sealed class ShakySpec
{
    [JsonProperty("delay", NullValueHandling = NullValueHandling.Ignore)] public float? Delay;
    [JsonProperty("shake", NullValueHandling = NullValueHandling.Ignore)] public float? Shake;

    /// <summary>False = only shakes and stays.</summary>
    [JsonProperty("fall", NullValueHandling = NullValueHandling.Ignore)] public bool? Fall;

    /// <summary>True = gone into shards right after shaking, no physics.</summary>
    [JsonProperty("crumble", NullValueHandling = NullValueHandling.Ignore)] public bool? Crumble;

    /// <summary>Seconds until it is back; 0 = never.</summary>
    [JsonProperty("respawn", NullValueHandling = NullValueHandling.Ignore)] public float? Respawn;

    [JsonProperty("sound", NullValueHandling = NullValueHandling.Ignore)] public string Sound;
    [JsonProperty("warnSound", NullValueHandling = NullValueHandling.Ignore)] public string WarnSound;

    /// <summary>Materials swapped in while it shakes, comma-separated.</summary>
    [JsonProperty("warn", NullValueHandling = NullValueHandling.Ignore)] public string Warn;

    [JsonProperty("volume", NullValueHandling = NullValueHandling.Ignore)] public float? Volume;

    /// <summary>What the falling object does to players it hits.</summary>
    [JsonProperty("hit", NullValueHandling = NullValueHandling.Ignore)] public HitSpec Hit;
}

/// <summary>The object burns: flames, a hot aura, a bounce off. Unset values take the defaults.</summary>
public sealed class BurnSpec
{
    /// <summary>Flag condition under which it burns.</summary>
    [JsonProperty("if", NullValueHandling = NullValueHandling.Ignore)] public string If;

    [JsonProperty("flames", NullValueHandling = NullValueHandling.Ignore)] public float? Flames;
    [JsonProperty("aura", NullValueHandling = NullValueHandling.Ignore)] public float? Aura;
    [JsonProperty("auraHeat", NullValueHandling = NullValueHandling.Ignore)] public float? AuraHeat;
    [JsonProperty("bounce", NullValueHandling = NullValueHandling.Ignore)] public float? Bounce;
    [JsonProperty("damage", NullValueHandling = NullValueHandling.Ignore)] public float? Damage;
    [JsonProperty("light", NullValueHandling = NullValueHandling.Ignore)] public bool? Light;
    [JsonProperty("glow", NullValueHandling = NullValueHandling.Ignore)] public bool? Glow;
}

/// <summary>
/// Use with E: prompt, condition, actions and what is said. The En variants are the English
/// texts; without them the main text is shown.
/// </summary>
public sealed class InteractSpec
{
    [JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)] public string Text;
    [JsonProperty("textEn", NullValueHandling = NullValueHandling.Ignore)] public string TextEn;
    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)] public string Name;
    [JsonProperty("nameEn", NullValueHandling = NullValueHandling.Ignore)] public string NameEn;

    /// <summary>Flag condition; unmet = denied.</summary>
    [JsonProperty("if", NullValueHandling = NullValueHandling.Ignore)] public string If;

    [JsonProperty("actions", NullValueHandling = NullValueHandling.Ignore)] public List<string> Actions;
    [JsonProperty("say", NullValueHandling = NullValueHandling.Ignore)] public string Say;
    [JsonProperty("sayEn", NullValueHandling = NullValueHandling.Ignore)] public string SayEn;
    [JsonProperty("deny", NullValueHandling = NullValueHandling.Ignore)] public string Deny;
    [JsonProperty("denyEn", NullValueHandling = NullValueHandling.Ignore)] public string DenyEn;
    [JsonProperty("anim", NullValueHandling = NullValueHandling.Ignore)] public string Anim;

    /// <summary>Usable once per round.</summary>
    [JsonProperty("once", NullValueHandling = NullValueHandling.Ignore)] public bool? Once;

    /// <summary>Show the prompt while the condition is unmet.</summary>
    [JsonProperty("showLocked", NullValueHandling = NullValueHandling.Ignore)] public bool? ShowLocked;

    /// <summary>Keep the game's own interaction of the prefab.</summary>
    [JsonProperty("vanilla", NullValueHandling = NullValueHandling.Ignore)] public bool? Vanilla;

    /// <summary>Buy counter price with money on.</summary>
    [JsonProperty("price", NullValueHandling = NullValueHandling.Ignore)] public int? Price;
}

/// <summary>
/// A unit (peakmap/1 "units", by key): objects with the same "unit" move and appear together.
/// </summary>
public sealed class UnitSpec
{
    /// <summary>Chance (0..1) that the unit appears at all.</summary>
    [JsonProperty("chance")] public float Chance = 1f;

    /// <summary>Weight among the units of the same variant group.</summary>
    [JsonProperty("weight")] public float Weight = 1f;

    /// <summary>Variant group: of the units sharing it, one is drawn.</summary>
    [JsonProperty("variant", NullValueHandling = NullValueHandling.Ignore)] public string Variant;

    /// <summary>Turn point of the unit (x, y, z).</summary>
    [JsonProperty("pivot", NullValueHandling = NullValueHandling.Ignore)] public float[] Pivot;

    [JsonProperty("motion", NullValueHandling = NullValueHandling.Ignore)] public MotionSpec Motion;
    [JsonProperty("planet", NullValueHandling = NullValueHandling.Ignore)] public PlanetSpec Planet;
}

/// <summary>A small planet: gravity towards its centre within a radius.</summary>
public sealed class PlanetSpec
{
    /// <summary>Radius of the gravity field; null = from the object's size.</summary>
    [JsonProperty("radius", NullValueHandling = NullValueHandling.Ignore)] public float? Radius;

    /// <summary>Width of the fade at the field's edge.</summary>
    [JsonProperty("edge", NullValueHandling = NullValueHandling.Ignore)] public float? Edge;

    /// <summary>Strength of the pull.</summary>
    [JsonProperty("amount")] public float Amount = 1f;

    /// <summary>Walk upright on the surface.</summary>
    [JsonProperty("walk", NullValueHandling = NullValueHandling.Ignore)] public bool? Walk;

    [JsonProperty("size", NullValueHandling = NullValueHandling.Ignore)] public float[] Size;
    [JsonProperty("center", NullValueHandling = NullValueHandling.Ignore)] public float[] Center;
}
