using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace LorviNex.Format;

// The rule blocks of GameSpec ("game.koth", "game.combat" …). Every value is always written, so
// a stored block carries its full settings; a missing key on read keeps the default below. Keys
// that GameModes.RuleKeys names ("koth.hold", "combat.lives" …) are the JSON names here.

/// <summary>Climbing: how the ascent ends.</summary>
public sealed class ClimbRules
{
    /// <summary>"end" = summit/helicopter or nadir, like the game; "hold" = the old goal "hold a zone".</summary>
    [JsonProperty("goal")] public string Goal = "end";
}

/// <summary>King of the Hill and the hold zones.</summary>
public sealed class KothRules
{
    /// <summary>Seconds to hold; 0 = the hold zone's own time (its amount, default 60 s).</summary>
    [JsonProperty("hold")] public float Hold;

    /// <summary>"exclusive" (only a side alone counts) or "majority".</summary>
    [JsonProperty("contested")] public string Contested = "exclusive";

    /// <summary>Held time slowly drops while nobody holds the zone.</summary>
    [JsonProperty("decay")] public bool Decay;

    /// <summary>Moving hill: another zone every so many seconds; 0 = all zones at once.</summary>
    [JsonProperty("rotate")] public float Rotate;

    /// <summary>The last one (team) standing also wins.</summary>
    [JsonProperty("lastStanding")] public bool LastStanding;
}

/// <summary>Lives, takedown points, respawn and the combat loadout.</summary>
public sealed class CombatRules
{
    /// <summary>1 = out after going down, more = that many respawns, 0 = unlimited (points decide).</summary>
    [JsonProperty("lives")] public int Lives = 1;

    /// <summary>Points to win with unlimited lives; 0 = only the time limit decides.</summary>
    [JsonProperty("scoreLimit")] public int ScoreLimit;

    [JsonProperty("killPoints")] public int KillPoints = 1;

    /// <summary>Points for going down without an opponent (fall without a shove, lava …).</summary>
    [JsonProperty("suicidePoints")] public int SuicidePoints = -1;

    [JsonProperty("respawnDelay")] public float RespawnDelay = 5f;

    /// <summary>Spawn protection in seconds.</summary>
    [JsonProperty("protect")] public float Protect = 3f;

    /// <summary>Height below which a player is out; null = the map's own void.</summary>
    [JsonProperty("voidY", NullValueHandling = NullValueHandling.Ignore)] public float? VoidY;

    /// <summary>Items everyone starts with.</summary>
    [JsonProperty("loadout", NullValueHandling = NullValueHandling.Ignore)] public List<string> Loadout;

    /// <summary>Gun game: one weapon per step, the next after each takedown.</summary>
    [JsonProperty("ladder", NullValueHandling = NullValueHandling.Ignore)] public List<string> Ladder;

    /// <summary>Lives of 0 or less: respawn without end, points decide.</summary>
    [JsonIgnore] public bool Unlimited => Lives <= 0;
}

/// <summary>Scenario: win and lose conditions over flags and counters.</summary>
public sealed class ScenarioRules
{
    [JsonProperty("win", NullValueHandling = NullValueHandling.Ignore)] public string Win;
    [JsonProperty("lose", NullValueHandling = NullValueHandling.Ignore)] public string Lose;
    [JsonProperty("winText", NullValueHandling = NullValueHandling.Ignore)] public string WinText;
    [JsonProperty("winTextEn", NullValueHandling = NullValueHandling.Ignore)] public string WinTextEn;
}

/// <summary>Domination and assault zones.</summary>
public sealed class ZoneRules
{
    [JsonProperty("captureTime")] public float CaptureTime = 10f;

    /// <summary>Assault: seconds each captured zone adds to the clock.</summary>
    [JsonProperty("bonusTime")] public float BonusTime = 60f;

    /// <summary>Domination: one point per held zone every so many seconds.</summary>
    [JsonProperty("pointsEvery")] public float PointsEvery = 5f;
}

/// <summary>Races.</summary>
public sealed class RaceRules
{
    /// <summary>"first", "qualify" or "all".</summary>
    [JsonProperty("win")] public string Win = "first";

    /// <summary>Places that qualify; 0 = half the players.</summary>
    [JsonProperty("qualify")] public int Qualify;

    /// <summary>"checkpoint" or "eliminate".</summary>
    [JsonProperty("onFall")] public string OnFall = "checkpoint";
}

/// <summary>Role modes (hunters, infection, hide and seek, tag, vip, prop hunt).</summary>
public sealed class RoleRules
{
    /// <summary>One hunter per this many players.</summary>
    [JsonProperty("ratio")] public int Ratio = 4;

    /// <summary>Escapes needed; 0 counts as one.</summary>
    [JsonProperty("escape")] public int Escape = 1;

    /// <summary>Head start of the hunted in seconds.</summary>
    [JsonProperty("delay")] public float Delay = 30f;

    /// <summary>Hunters have unlimited stamina.</summary>
    [JsonProperty("stamina")] public bool Stamina = true;

    /// <summary>A touch catches (or infects).</summary>
    [JsonProperty("touch")] public bool Touch = true;

    /// <summary>Gear of the hunted role.</summary>
    [JsonProperty("loadout", NullValueHandling = NullValueHandling.Ignore)] public List<string> Loadout;
}

/// <summary>Object modes: flags, treasures, tags, the hot potato, hostages and rescue.</summary>
public sealed class ObjectRules
{
    /// <summary>Rescues needed; 0 = all.</summary>
    [JsonProperty("rescue")] public int Rescue;

    /// <summary>"model:&lt;name&gt;" for the hostages; null = the primitive figure.</summary>
    [JsonProperty("hostageModel", NullValueHandling = NullValueHandling.Ignore)] public string HostageModel;

    /// <summary>Seconds a dropped flag or treasure lies before it goes home.</summary>
    [JsonProperty("returnTime")] public float ReturnTime = 30f;

    /// <summary>Seconds until a new treasure appears.</summary>
    [JsonProperty("respawn")] public float Respawn = 10f;

    [JsonProperty("fuseMin")] public float FuseMin = 15f;
    [JsonProperty("fuseMax")] public float FuseMax = 45f;

    /// <summary>Extra speed of the potato holder as a share: 0.2 = +20 %.</summary>
    [JsonProperty("potatoSpeed")] public float PotatoSpeed = 0.2f;

    /// <summary>Seconds in which the potato can't go back to whoever passed it.</summary>
    [JsonProperty("passBack")] public float PassBack = 2f;

    /// <summary>Blast radius; 0 = only the holder is out.</summary>
    [JsonProperty("potatoRadius")] public float PotatoRadius;

    [JsonProperty("potatoTick")] public bool PotatoTick = true;
}

/// <summary>Battle royale: drop and the closing zone.</summary>
public sealed class RoyaleRules
{
    [JsonProperty("phases")] public int Phases = 4;

    /// <summary>Seconds the zone waits before each shrink.</summary>
    [JsonProperty("wait")] public float Wait = 60f;

    /// <summary>Seconds each shrink takes.</summary>
    [JsonProperty("shrink")] public float Shrink = 60f;

    /// <summary>Drop (or flight) height; 0 = start at the spawns.</summary>
    [JsonProperty("drop")] public float Drop = 200f;

    /// <summary>"plane", "line", "random" or "spawn".</summary>
    [JsonProperty("dropMode")] public string DropMode = "plane";

    /// <summary>First circle's radius; 0 = spawns plus 30 m.</summary>
    [JsonProperty("radius")] public float Radius;

    /// <summary>Last circle's radius as a share of the first.</summary>
    [JsonProperty("endRatio")] public float EndRatio = 0.1f;

    /// <summary>Damage outside the zone per second, share of the bar.</summary>
    [JsonProperty("damage")] public float Damage = 0.02f;

    [JsonProperty("planeSpeed")] public float PlaneSpeed = 30f;
    [JsonProperty("openHeight")] public float OpenHeight = 30f;
    [JsonProperty("glide")] public float Glide = 12f;
    [JsonProperty("descent")] public float Descent = 6f;

    /// <summary>Centre of the first circle (x, y, z); null = middle of the spawns.</summary>
    [JsonProperty("center", NullValueHandling = NullValueHandling.Ignore)] public float[] Center;
}

/// <summary>Round modes (bomb, hostage, duel).</summary>
public sealed class RoundRules
{
    /// <summary>Round wins for the match.</summary>
    [JsonProperty("toWin")] public int ToWin = 7;

    /// <summary>Rounds after which attack and defense swap; 0 = never.</summary>
    [JsonProperty("swapAfter")] public int SwapAfter = 6;

    /// <summary>Preparation (buy time) before each round.</summary>
    [JsonProperty("prep")] public float Prep = 15f;

    /// <summary>How far one may leave the spawn during preparation; 0 = frozen.</summary>
    [JsonProperty("prepRadius")] public float PrepRadius = 10f;

    /// <summary>Seconds the round result stays up.</summary>
    [JsonProperty("end")] public float End = 5f;

    /// <summary>Most rounds; 0 = unlimited.</summary>
    [JsonProperty("max")] public int Max;

    /// <summary>Survivors keep their gear.</summary>
    [JsonProperty("keep")] public bool Keep = true;

    /// <summary>Rotation: one gear list per round, then from the start; null = off.</summary>
    [JsonProperty("loadouts", NullValueHandling = NullValueHandling.Ignore)] public List<List<string>> Loadouts;

    [JsonIgnore] public bool Rotation => Loadouts != null;

    /// <summary>The rotation's gear of a round (1 = first): round 1 the first list, and so on round by round; null without rotation.</summary>
    public List<string> LoadoutFor(int round)
    {
        if (Loadouts == null || Loadouts.Count == 0) return null;
        return Loadouts[(Math.Max(1, round) - 1) % Loadouts.Count];
    }
}

/// <summary>Money and buy counters; the block's presence turns money on.</summary>
public sealed class MoneyRules
{
    [JsonProperty("start")] public int Start = 800;
    [JsonProperty("kill")] public int Kill = 300;
    [JsonProperty("win")] public int Win = 3000;
    [JsonProperty("loss")] public int Loss = 1500;

    /// <summary>Added for each further loss in a row.</summary>
    [JsonProperty("lossBonus")] public int LossBonus = 500;

    [JsonProperty("lossMax")] public int LossMax = 3000;

    /// <summary>For planting, defusing and every rescued hostage.</summary>
    [JsonProperty("objective")] public int Objective = 300;

    [JsonProperty("max")] public int Max = 16000;
}

/// <summary>Bomb defusal.</summary>
public sealed class BombRules
{
    /// <summary>Seconds from planting to the explosion.</summary>
    [JsonProperty("fuse")] public float Fuse = 40f;

    [JsonProperty("plant")] public float Plant = 3f;
    [JsonProperty("defuse")] public float Defuse = 10f;

    /// <summary>Blast radius; 0 = nobody.</summary>
    [JsonProperty("radius")] public float Radius = 15f;

    /// <summary>Item that shortens defusing (name or item:&lt;id&gt;); null or blank = none.</summary>
    [JsonProperty("kit", NullValueHandling = NullValueHandling.Ignore)] public string Kit;

    [JsonProperty("kitDefuse")] public float KitDefuse = 5f;
}

/// <summary>Objective modes: defend the campfire, escort the cart.</summary>
public sealed class ObjectiveRules
{
    [JsonProperty("hp")] public float Hp = 100f;

    /// <summary>Damage per enemy nearby per second.</summary>
    [JsonProperty("damage")] public float Damage = 2f;

    /// <summary>Cart speed in m/s.</summary>
    [JsonProperty("speed")] public float Speed = 1.5f;

    /// <summary>Escort radius.</summary>
    [JsonProperty("radius")] public float Radius = 6f;

    /// <summary>Model of the cart; null = the built-in one.</summary>
    [JsonProperty("prefab", NullValueHandling = NullValueHandling.Ignore)] public string Prefab;
}

/// <summary>Prop hunt: what hiders may turn into and the horn that gives them away.</summary>
public sealed class DisguiseRules
{
    /// <summary>Horn modes: key and intervals, intervals only, key only, off.</summary>
    public static readonly string[] Taunts = { "both", "interval", "manual", "off" };

    /// <summary>One of <see cref="Taunts"/>.</summary>
    [JsonProperty("taunt")] public string Taunt = "both";

    [JsonProperty("tauntEvery")] public float TauntEvery = 60f;
    [JsonProperty("tauntCooldown")] public float TauntCooldown = 10f;
    [JsonProperty("tauntRange")] public float TauntRange = 60f;

    /// <summary>Null = the air horn.</summary>
    [JsonProperty("tauntSound", NullValueHandling = NullValueHandling.Ignore)] public string TauntSound;

    /// <summary>Health a seeker loses for hitting a real allowed object, share of the bar.</summary>
    [JsonProperty("missDamage")] public float MissDamage = 0.1f;

    /// <summary>Prefabs hiders may turn into; null or empty = anything up to 3.5 m.</summary>
    [JsonProperty("props", NullValueHandling = NullValueHandling.Ignore)] public List<string> Props;

    [JsonIgnore] public bool Restricted => Props != null && Props.Count > 0;
    [JsonIgnore] public bool Manual => Taunt == "both" || Taunt == "manual";
    [JsonIgnore] public bool Interval => Taunt == "both" || Taunt == "interval";
    [JsonIgnore] public string TauntSoundOrDefault => TauntSound ?? "game:SFXI Airhorn";

    /// <summary>May hiders turn into this prefab? Unrestricted: any; else listed (case ignored).</summary>
    public bool Allows(string prefab)
    {
        if (string.IsNullOrWhiteSpace(prefab)) return false;
        return !Restricted || Props.Any(p => string.Equals(p?.Trim(), prefab.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>Mountain football: the ball, its kick and its sounds. A null sound means the default, "" silence.</summary>
public sealed class BallRules
{
    /// <summary>Prefab of the ball; null = the basketball.</summary>
    [JsonProperty("model", NullValueHandling = NullValueHandling.Ignore)] public string Model;

    /// <summary>Material of a primitive model.</summary>
    [JsonProperty("material", NullValueHandling = NullValueHandling.Ignore)] public string Material;

    [JsonProperty("sound", NullValueHandling = NullValueHandling.Ignore)] public string Sound;
    [JsonProperty("goalSound", NullValueHandling = NullValueHandling.Ignore)] public string GoalSound;
    [JsonProperty("kickoffSound", NullValueHandling = NullValueHandling.Ignore)] public string KickoffSound;

    /// <summary>Diameter in metres.</summary>
    [JsonProperty("size")] public float Size = 1f;

    [JsonProperty("bounce")] public float Bounce = 0.6f;

    /// <summary>The game's kick shoots the ball.</summary>
    [JsonProperty("shoot")] public bool Shoot = true;

    /// <summary>Ball speed of a kick at medium stamina.</summary>
    [JsonProperty("kick")] public float Kick = 14f;

    /// <summary>Seconds from click to contact.</summary>
    [JsonProperty("kickDelay")] public float KickDelay = 0.25f;

    /// <summary>Stamina per kick, share of the bar.</summary>
    [JsonProperty("stamina")] public float Stamina = 0.25f;

    /// <summary>A kick knocks over whoever stands right in front.</summary>
    [JsonProperty("tackle")] public bool Tackle = true;

    /// <summary>Running into the ball pushes it (× this); 0 = it only bounces off.</summary>
    [JsonProperty("dribble")] public float Dribble = 1f;

    /// <summary>After a goal everyone goes back to their spawn.</summary>
    [JsonProperty("reset")] public bool Reset = true;

    [JsonIgnore] public string ModelOrDefault => string.IsNullOrWhiteSpace(Model) ? "Basketball" : Model;

    /// <summary>Bounce sound matching the ball model when none is chosen.</summary>
    [JsonIgnore]
    public string SoundOrDefault => Sound ?? (ModelOrDefault switch
    {
        "Item_Coconut" => "game:SFXI Impact Coconut 1",
        "Snowball" => "game:SFXI snow_impact",
        _ => "game:SFXI Impact Basketball",
    });

    [JsonIgnore] public string GoalSoundOrDefault => GoalSound ?? "game:SFXI Impact Basketball";
    [JsonIgnore] public string KickoffSoundOrDefault => KickoffSound ?? "game:SFXI Airhorn";
}

/// <summary>The "kick" mutator: what a scout's kick does to whoever it hits.</summary>
public sealed class KickRules
{
    /// <summary>Speed the victim flies away with; 0 = just falls over.</summary>
    [JsonProperty("knockback")] public float Knockback = 7f;

    /// <summary>Upward share: 0 = flat, 1 = diagonal.</summary>
    [JsonProperty("lift")] public float Lift = 0.5f;

    /// <summary>Seconds the victim lies on the ground.</summary>
    [JsonProperty("fall")] public float Fall = 1f;

    /// <summary>Injury per hit, share of the bar.</summary>
    [JsonProperty("damage")] public float Damage = 0.1f;

    [JsonProperty("range")] public float Range = 1f;

    /// <summary>Half opening angle around the view.</summary>
    [JsonProperty("angle")] public float Angle = 45f;

    [JsonProperty("cooldown")] public float Cooldown = 1f;

    /// <summary>Seconds from click to contact.</summary>
    [JsonProperty("delay")] public float Delay = 0.6f;

    /// <summary>Stamina per kick, share of the bar.</summary>
    [JsonProperty("stamina")] public float Stamina = 0.5f;

    /// <summary>Full stamina kicks harder.</summary>
    [JsonProperty("staminaPower")] public bool StaminaPower = true;
}
