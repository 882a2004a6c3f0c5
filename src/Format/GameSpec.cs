using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace LorviNex.Format;

/// <summary>
/// The map's game mode (peakmap/1 "game"): a catalogue mode from <see cref="GameModes"/>, the
/// line-up, the clock and one block per rule set. A rule block left out (null) means the mode's
/// own defaults; the XR accessors (KothR, Combat, RoundR …) always give a usable block, the
/// stored one or a fresh copy of those defaults. Money is the exception: no "money" block means
/// no money.
/// </summary>
public sealed class GameSpec
{
    /// <summary>Catalogue key (<see cref="GameModes.Get"/>); unknown keys play as the first mode.</summary>
    [JsonProperty("mode")] public string Mode = "climb";

    /// <summary>coop, teams or ffa; one the mode does not offer becomes the mode's first.</summary>
    [JsonProperty("lineup")] public string Lineup = "coop";

    /// <summary>Seconds after the shared start; 0 = no time limit.</summary>
    [JsonProperty("timeLimit")] public float TimeLimit;

    /// <summary>Who wins when the time runs out; null = the first of <see cref="GameModes.TimeWins"/>.</summary>
    [JsonProperty("timeWin", NullValueHandling = NullValueHandling.Ignore)] public string TimeWin;

    /// <summary>Rule keys (<see cref="GameModes.RuleKeys"/>) the host may change in the lobby.</summary>
    [JsonProperty("hostMay", NullValueHandling = NullValueHandling.Ignore)] public List<string> HostMay;

    /// <summary>Keys of <see cref="GameModes.Mutators"/> laid over the mode.</summary>
    [JsonProperty("mutators", NullValueHandling = NullValueHandling.Ignore)] public List<string> Mutators;

    [JsonProperty("climb", NullValueHandling = NullValueHandling.Ignore)] public ClimbRules ClimbRules;
    [JsonProperty("koth", NullValueHandling = NullValueHandling.Ignore)] public KothRules KothRules;
    [JsonProperty("combat", NullValueHandling = NullValueHandling.Ignore)] public CombatRules CombatRules;
    [JsonProperty("scenario", NullValueHandling = NullValueHandling.Ignore)] public ScenarioRules ScenarioRules;
    [JsonProperty("zones", NullValueHandling = NullValueHandling.Ignore)] public ZoneRules ZoneRules;
    [JsonProperty("race", NullValueHandling = NullValueHandling.Ignore)] public RaceRules RaceRules;
    [JsonProperty("roles", NullValueHandling = NullValueHandling.Ignore)] public RoleRules RoleRules;
    [JsonProperty("objects", NullValueHandling = NullValueHandling.Ignore)] public ObjectRules ObjectRules;
    [JsonProperty("royale", NullValueHandling = NullValueHandling.Ignore)] public RoyaleRules RoyaleRules;
    [JsonProperty("rounds", NullValueHandling = NullValueHandling.Ignore)] public RoundRules RoundRules;

    /// <summary>Null = no money: buy counters are free.</summary>
    [JsonProperty("money", NullValueHandling = NullValueHandling.Ignore)] public MoneyRules MoneyRules;

    [JsonProperty("bomb", NullValueHandling = NullValueHandling.Ignore)] public BombRules BombRules;
    [JsonProperty("objective", NullValueHandling = NullValueHandling.Ignore)] public ObjectiveRules ObjectiveRules;
    [JsonProperty("disguise", NullValueHandling = NullValueHandling.Ignore)] public DisguiseRules DisguiseRules;
    [JsonProperty("ball", NullValueHandling = NullValueHandling.Ignore)] public BallRules BallRules;

    /// <summary>Values of the "kick" mutator; null = its defaults.</summary>
    [JsonProperty("kick", NullValueHandling = NullValueHandling.Ignore)] public KickRules KickRules;

    [JsonIgnore] public GameModes.Info Info => GameModes.Get(Mode);

    [JsonIgnore] public string Engine => Info.Engine;

    /// <summary>Teams or everyone for themselves, as opposed to coop.</summary>
    [JsonIgnore] public bool IsTeamPlay => Lineup == "teams" || Lineup == "ffa";

    [JsonIgnore] public bool HasMoney => MoneyRules != null;

    /// <summary>Lives and takedowns count: the map gives combat rules, or the mode brings them.</summary>
    [JsonIgnore] public bool UsesCombat => CombatRules != null || ModeDefaults().CombatRules != null;

    /// <summary>The stored time win when the engine offers it, otherwise the engine's first.</summary>
    [JsonIgnore]
    public string EffectiveTimeWin
    {
        get
        {
            string[] wins = GameModes.TimeWins(this);
            string stored = TimeWin?.Trim();
            return wins.FirstOrDefault(w => string.Equals(w, stored, StringComparison.OrdinalIgnoreCase)) ?? wins[0];
        }
    }

    // The effective blocks. Each call gives a new object when nothing is stored, so a caller
    // may store and change it ("s.KothRules = s.KothR; s.KothRules.Hold = 30").
    [JsonIgnore] public ClimbRules ClimbR => ClimbRules ?? ModeDefaults().ClimbRules ?? new ClimbRules();
    [JsonIgnore] public KothRules KothR => KothRules ?? ModeDefaults().KothRules ?? new KothRules();
    [JsonIgnore] public CombatRules Combat => CombatRules ?? ModeDefaults().CombatRules ?? new CombatRules();
    [JsonIgnore] public ScenarioRules ScenarioR => ScenarioRules ?? ModeDefaults().ScenarioRules ?? new ScenarioRules();
    [JsonIgnore] public ZoneRules ZoneR => ZoneRules ?? ModeDefaults().ZoneRules ?? new ZoneRules();
    [JsonIgnore] public RaceRules RaceR => RaceRules ?? ModeDefaults().RaceRules ?? new RaceRules();
    [JsonIgnore] public RoleRules RoleR => RoleRules ?? ModeDefaults().RoleRules ?? new RoleRules();
    [JsonIgnore] public ObjectRules ObjectR => ObjectRules ?? ModeDefaults().ObjectRules ?? new ObjectRules();
    [JsonIgnore] public RoyaleRules RoyaleR => RoyaleRules ?? ModeDefaults().RoyaleRules ?? new RoyaleRules();
    [JsonIgnore] public RoundRules RoundR => RoundRules ?? ModeDefaults().RoundRules ?? new RoundRules();
    [JsonIgnore] public BombRules BombR => BombRules ?? ModeDefaults().BombRules ?? new BombRules();
    [JsonIgnore] public ObjectiveRules ObjectiveR => ObjectiveRules ?? ModeDefaults().ObjectiveRules ?? new ObjectiveRules();
    [JsonIgnore] public DisguiseRules DisguiseR => DisguiseRules ?? ModeDefaults().DisguiseRules ?? new DisguiseRules();
    [JsonIgnore] public BallRules BallR => BallRules ?? ModeDefaults().BallRules ?? new BallRules();
    [JsonIgnore] public KickRules KickR => KickRules ?? new KickRules();

    private GameSpec ModeDefaults() => GameModes.Defaults(Mode);

    /// <summary>Is the mutator on (key compared without case)?</summary>
    public bool Has(string mutator) =>
        Mutators != null && Mutators.Any(m => string.Equals(m, mutator, StringComparison.OrdinalIgnoreCase));

    /// <summary>May the host change this rule key (exact key from <see cref="GameModes.RuleKeys"/>)?</summary>
    public bool HostMayChange(string key) => HostMay != null && key != null && HostMay.Contains(key);

    /// <summary>Deep copy through JSON, so no list or block is shared with the original.</summary>
    public GameSpec Clone() => JsonConvert.DeserializeObject<GameSpec>(JsonConvert.SerializeObject(this));

    /// <summary>
    /// Brings the spec into its canonical form, in place: catalogue spelling of the mode (an
    /// unknown one becomes the first mode), a line-up the mode offers, a finite non-negative
    /// time limit, a time win the engine knows or none, and only known mutators and rule keys,
    /// each once. Rule blocks stay as they are. Returns this spec.
    /// </summary>
    public GameSpec Normalize()
    {
        var info = GameModes.Get(Mode);
        Mode = info.Id;
        string lineup = Lineup?.Trim();
        Lineup = info.Lineups.FirstOrDefault(l => string.Equals(l, lineup, StringComparison.OrdinalIgnoreCase)) ?? info.Lineups[0];
        if (float.IsNaN(TimeLimit) || float.IsInfinity(TimeLimit) || TimeLimit < 0f) TimeLimit = 0f;
        string timeWin = TimeWin?.Trim();
        TimeWin = GameModes.TimeWins(this).FirstOrDefault(w => string.Equals(w, timeWin, StringComparison.OrdinalIgnoreCase));
        Mutators = Known(Mutators, GameModes.Mutators, StringComparer.OrdinalIgnoreCase);
        HostMay = Known(HostMay, GameModes.RuleKeys, StringComparer.Ordinal);
        return this;
    }

    /// <summary>
    /// Forgets what belonged to the previous mode after Mode was changed: every rule block and
    /// the time win go, so the new mode's defaults apply. Money, whose absence means "off", is
    /// set to what the new mode brings. Line-up, time limit, mutators and hostMay stay.
    /// </summary>
    public void ClearModeSpecific()
    {
        ClimbRules = null;
        KothRules = null;
        CombatRules = null;
        ScenarioRules = null;
        ZoneRules = null;
        RaceRules = null;
        RoleRules = null;
        ObjectRules = null;
        RoyaleRules = null;
        RoundRules = null;
        BombRules = null;
        ObjectiveRules = null;
        DisguiseRules = null;
        BallRules = null;
        TimeWin = null;
        MoneyRules = ModeDefaults().MoneyRules;
    }

    /// <summary>
    /// The map's game mode: its "game" block (a normalized copy, so the map is not changed), else
    /// one derived from the older "teams" block, else the default (climb, coop). derived is true
    /// when the map has no "game" block.
    /// </summary>
    public static GameSpec Resolve(PeakMap map, out bool derived)
    {
        derived = map?.Game == null;
        if (!derived) return map.Game.Clone().Normalize();
        return FromLegacy(map?.Teams, explicitGame: false, explicitTeams: false).Normalize();
    }

    /// <summary>
    /// A game mode from an older "teams" block (null: none). The block's win rule picks the mode
    /// (koth/first → King of the Hill, or in coop the old climb goal "hold"; score → deathmatch;
    /// lastTeam → elimination in team play and climbing in coop …), its mode the line-up, and
    /// kothRule/kothNeed/kothDecay/timeLimit/timeWin carry over. What the block leaves unset
    /// was the host's choice and lands in hostMay – unless explicitGame (the mode) or
    /// explicitTeams (the line-up) say the caller fixed it.
    /// </summary>
    public static GameSpec FromLegacy(TeamsSpec spec, bool explicitGame, bool explicitTeams)
    {
        string lineup = TeamsSpec.EffectiveMode(spec);
        bool coop = lineup == TeamsSpec.ModeCoop;
        string win = spec?.Win?.Trim();
        bool first = string.Equals(win, "first", StringComparison.OrdinalIgnoreCase);
        bool koth = first || string.Equals(win, "koth", StringComparison.OrdinalIgnoreCase);
        string mode = koth ? (coop ? "climb" : "koth") : LegacyMode(win, coop);

        var g = GameModes.Defaults(mode);
        g.Lineup = lineup;
        if (koth)
        {
            var k = g.KothRules ?? new KothRules();
            if (!string.IsNullOrWhiteSpace(spec?.KothRule)) k.Contested = spec.KothRule.Trim();
            if (spec?.KothNeed != null) k.Hold = spec.KothNeed.Value;
            if (spec?.KothDecay != null) k.Decay = spec.KothDecay.Value;
            k.LastStanding = first;
            g.KothRules = k;
            if (coop) g.ClimbRules = new ClimbRules { Goal = "hold" };
        }
        if (spec?.TimeLimit != null) g.TimeLimit = spec.TimeLimit.Value;
        if (!string.IsNullOrWhiteSpace(spec?.TimeWin)) g.TimeWin = spec.TimeWin.Trim();

        var open = new List<string>();
        if (!explicitTeams && !TeamsSpec.SetsMode(spec)) open.Add("lineup");
        if (!explicitGame && string.IsNullOrWhiteSpace(spec?.Win)) open.Add("mode");
        if (string.IsNullOrWhiteSpace(spec?.KothRule)) open.Add("koth.contested");
        if (spec?.KothNeed == null) open.Add("koth.hold");
        if (spec?.KothDecay == null) open.Add("koth.decay");
        if (spec?.TimeLimit == null) open.Add("timeLimit");
        if (string.IsNullOrWhiteSpace(spec?.TimeWin)) open.Add("timeWin");
        g.HostMay = open;
        return g;
    }

    /// <summary>
    /// Has the map a zone effect of this kind (e.g. "hold"): in a zone hazard or in the zone
    /// weather of a scatter area? Kinds are compared without case.
    /// </summary>
    public static bool HasEffect(PeakMap map, string kind)
    {
        if (map == null || string.IsNullOrWhiteSpace(kind)) return false;
        bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
        bool Any(List<EffectSpec> effects) => effects != null && effects.Any(e => e != null && Same(e.Kind, kind));
        if (map.Hazards != null && map.Hazards.Any(h => h != null && Same(h.Type, "zone") && Any(h.Effects))) return true;
        return map.Scatters != null && map.Scatters.Any(s => s?.Weather != null && Same(s.Weather.Kind ?? "zone", "zone") && Any(s.Weather.Effects));
    }

    /// <summary>The legacy win rule (other than koth/first) as a catalogue mode.</summary>
    private static string LegacyMode(string win, bool coop)
    {
        switch (win?.ToLowerInvariant())
        {
            case "score": return "deathmatch";
            case "waves": return "waves";
            case "scenario": return "scenario";
            case "assault": return "assault";
            case "race": return "race";
            case "escape":
            case "caught": return "hunt";
            case "capture": return "ctf";
            case "rescue": return "rescue";
            case "rounds": return "bomb";
            case "objective": return "defend";
            case "helicopter": return "climb";
            // "lastTeam" and no rule: in coop everyone climbs together, in team play the last
            // one standing wins.
            default: return coop ? "climb" : "elimination";
        }
    }

    /// <summary>The known entries of a list in canonical spelling, each once; none left gives null.</summary>
    private static List<string> Known(List<string> list, string[] known, StringComparer comparer)
    {
        if (list == null) return null;
        var kept = new List<string>();
        foreach (string entry in list)
        {
            string canon = known.FirstOrDefault(k => comparer.Equals(k, entry?.Trim()));
            if (canon != null && !kept.Contains(canon)) kept.Add(canon);
        }
        return kept.Count > 0 ? kept : null;
    }
}

/// <summary>The catalogue modes (<see cref="GameModes.All"/>) by key, for filters over mode keys.</summary>
public enum GameModeSlug
{
    Climb, Waves, Scenario, Elimination, Deathmatch, Sumo, Gungame, Skywars, Royale, Confirmed,
    Domination, Assault, Summitflag, Race, Summitrace, Hunt, Infection, Hideseek, Tag, Vip, Ctf,
    Treasure, Hotpotato, Rescue, Bomb, Hostage, Duel, Prophunt, Defend, Escort, Soccer, Koth,
    Flood, Shaky, Endure, Dodge,
}

/// <summary>The line-ups of <see cref="GameSpec.Lineup"/>.</summary>
public enum Lineup
{
    Coop, Teams, Ffa,
}
