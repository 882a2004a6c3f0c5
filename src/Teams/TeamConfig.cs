/*
 * TeamConfig holds a team-play rule set as flat, JSON-serialised fields that mirror a GameSpec
 * held in Game. FromMap builds one from a map's teams block and resolved game mode, and records in
 * Bound which rule keys the host may not change. ApplyMapRules and ApplyMapDefaults then copy a
 * map config's values onto a host config. Normalize keeps Game and the flat fields in step: if
 * Game is missing it is rebuilt from the flat fields, and otherwise FlatFromGame overwrites Mode,
 * Win, the koth fields, TimeLimit and TimeWin from Game. After that it clamps every value. Parse
 * and ToJson round-trip the config through Newtonsoft with the invariant culture.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Format;

namespace LorviNex.Teams;

/// <summary>
/// Der Teams-Block der Konfiguration: Modus, Teamzahl, Zuteilung, Eigenbeschuss, Siegbedingung,
/// King-of-the-Hill-Regeln, Zeitlimit, Teamnamen und -farben.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
internal sealed class TeamConfig
{
    internal const string ModeCoop = "coop";
    internal const string ModeTeams = "teams";
    internal const string ModeFfa = "ffa";

    internal const string AssignHost = "host";
    internal const string AssignRandom = "random";
    internal const string AssignRandomOnStart = "randomOnStart";

    internal const string WinLastTeam = "lastTeam";
    internal const string WinKoth = "koth";
    internal const string WinHelicopter = "helicopter";
    internal const string WinFirst = "first";
    internal const string WinScore = "score";
    internal const string WinWaves = "waves";
    internal const string WinScenario = "scenario";
    internal const string WinAssault = "assault";
    internal const string WinRace = "race";
    internal const string WinEscape = "escape";
    internal const string WinCaught = "caught";
    internal const string WinCapture = "capture";
    internal const string WinRescue = "rescue";
    internal const string WinRounds = "rounds";
    internal const string WinObjective = "objective";

    internal const string KothExclusive = "exclusive";
    internal const string KothMajority = "majority";

    /// <summary>
    /// Limits used by Normalize: Count is clamped to 2..8, and the names and colors lists are cut
    /// to MaxCount entries. MaxSlots is the team count reported for free-for-all.
    /// </summary>
    internal const int MinCount = 2;
    internal const int MaxCount = 8;
    internal const int MaxSlots = 16;
    internal const float MaxGrace = 3600f;
    internal const float MaxKothNeed = 36000f;
    internal const int MaxNameLength = 24;
    internal const int MaxJsonLength = 4096;

    /// <summary>
    /// Allowed outcomes when the time limit runs out. TimeWinKoth has the same string as WinKoth,
    /// but the two sets are checked separately.
    /// </summary>
    internal const string TimeWinKoth = "koth";
    internal const string TimeWinAlive = "alive";
    internal const string TimeWinDraw = "draw";
    internal const string TimeWinScore = "score";
    internal const string TimeWinDefenders = "defenders";
    internal const string TimeWinProgress = "progress";
    internal const string TimeWinHunters = "hunters";
    internal const string TimeWinSurvivors = "survivors";

    /// <summary>
    /// Eight entries, as many as MaxCount allows.
    /// </summary>
    internal static readonly string[] DefaultColors =
        { "#E5484D", "#3E7BFA", "#3FB950", "#F2C94C", "#A371F7", "#F0883E", "#2EC4B6", "#F778BA" };

    /// <summary>
    /// Whitelists for Pick, which returns the entry as spelled here, so the stored value always has
    /// this casing.
    /// </summary>
    internal static readonly string[] Modes = { ModeCoop, ModeTeams, ModeFfa };
    internal static readonly string[] Assigns = { AssignHost, AssignRandom, AssignRandomOnStart };
    internal static readonly string[] Wins = { WinLastTeam, WinKoth, WinHelicopter, WinFirst,
        WinScore, WinWaves, WinScenario, WinAssault,
        WinRace, WinEscape, WinCaught, WinCapture,
        WinRescue, WinRounds, WinObjective };
    internal static readonly string[] KothRules = { KothExclusive, KothMajority };
    internal static readonly string[] TimeWins = { TimeWinAlive, TimeWinKoth,
        TimeWinDraw, TimeWinScore, TimeWinDefenders, TimeWinProgress,
        TimeWinHunters, TimeWinSurvivors };
    internal const float MaxTimeLimit = 36000f;
    internal const int NoWinner = 16;
    internal const string WhyTime = "time";
    /// <summary>
    /// The order of this list fixes the order in which BoundKeys reports bound rules.
    /// </summary>
    internal static readonly string[] RuleKeys = { "mode", "count", "win", "kothRule", "kothNeed", "kothDecay",
        "timeLimit", "timeWin", "names", "colors" };

    /// <summary>
    /// ApplyMapRules compares two serialised GameSpecs as strings to detect a change, so the output
    /// must be stable: no indentation and the invariant culture.
    /// </summary>
    private static readonly JsonSerializerSettings WriteSettings = new JsonSerializerSettings
    {
        Formatting = Formatting.None,
        Culture = System.Globalization.CultureInfo.InvariantCulture,
        NullValueHandling = NullValueHandling.Include,
    };

    /// <summary>
    /// Replace makes JSON lists take the place of the default empty lists instead of being appended
    /// to them. Ignore keeps a field's default when the JSON holds null. Nesting deeper than 8
    /// throws, and Parse turns that into null.
    /// </summary>
    private static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings
    {
        Culture = System.Globalization.CultureInfo.InvariantCulture,
        MissingMemberHandling = MissingMemberHandling.Ignore,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        NullValueHandling = NullValueHandling.Ignore,
        MaxDepth = 8,
    };

    [JsonProperty("mode")]
    public string Mode = ModeCoop;

    [JsonProperty("count")]
    public int Count = 2;

    [JsonProperty("assign")]
    public string Assign = AssignHost;

    [JsonProperty("ff")]
    public bool FriendlyFire = true;

    [JsonProperty("helpEnemies")]
    public bool HelpEnemies = true;

    [JsonProperty("enemyBackpacks")]
    public bool EnemyBackpacks = true;

    [JsonProperty("carryEnemies")]
    public bool CarryEnemies = true;

    [JsonProperty("win")]
    public string Win = WinLastTeam;

    [JsonProperty("kothRule")]
    public string KothRule = KothExclusive;

    [JsonProperty("teamSkins")]
    public bool TeamSkins;

    [JsonProperty("kothDecay")]
    public bool KothDecay;

    [JsonProperty("grace")]
    public float Grace;

    [JsonProperty("kothNeed")]
    public float KothNeed;

    [JsonProperty("names")]
    public List<string> Names = new List<string>();

    [JsonProperty("colors")]
    public List<string> Colors = new List<string>();

    [JsonProperty("timeLimit")]
    public float TimeLimit;

    [JsonProperty("timeWin")]
    public string TimeWin = TimeWinAlive;

    [JsonProperty("game")]
    public GameSpec Game;

    /// <summary>
    /// Not marked JsonProperty, so under OptIn it is never serialised. FromMap fills it with
    /// RuleKeys entries, and Clone starts it empty.
    /// </summary>
    internal HashSet<string> Bound = new HashSet<string>(StringComparer.Ordinal);

    [JsonIgnore]
    internal bool IsTeamPlay => Mode == ModeTeams || Mode == ModeFfa;

    /// <summary>
    /// True whenever any team rule has an effect: team play, friendly fire turned off, or a game
    /// that has pushOnly.
    /// </summary>
    [JsonIgnore]
    internal bool RulesOn => IsTeamPlay || !FriendlyFire || PushOnly;

    [JsonIgnore]
    internal bool PushOnly => Game != null && Game.Has("pushOnly");

    /// <summary>Spielmodus-Engine (GameSpec.Engine), ohne Spielmodus "climb".</summary>
    [JsonIgnore]
    internal string Engine => Game?.Engine ?? "climb";

    /// <summary>
    /// For example, ffa gives 16 slots, teams gives Count, and coop gives a single team.
    /// </summary>
    [JsonIgnore]
    internal int TeamCount => Mode == ModeFfa ? MaxSlots : Mode == ModeTeams ? Count : 1;

    [JsonIgnore]
    internal bool WinsByElimination => IsTeamPlay && (Win == WinLastTeam || Win == WinFirst);

    /// <summary>
    /// Passes no game, so the private overload derives one from the legacy teams block.
    /// </summary>
    internal static TeamConfig FromMap([CanBeNull] TeamsSpec spec)
    {
        return FromMap(spec, null);
    }

    /// <summary>Mit dem aufgelösten Spielmodus der Karte.</summary>
    internal static TeamConfig FromMap([CanBeNull] PeakMap map)
    {
        return map == null
            ? FromMap((TeamsSpec)null, null)
            : FromMap(map.Teams, GameSpec.Resolve(map, out _));
    }

    /// <summary>
    /// Builds the config from the game first, then lays the teams block on top, then normalises it
    /// and records which names and colors the map sets.
    /// </summary>
    private static TeamConfig FromMap([CanBeNull] TeamsSpec spec, [CanBeNull] GameSpec game)
    {
        TeamConfig config = new TeamConfig();
        if (game == null)
        {
            // Uses the legacy teams block, which may be null, with neither game nor teams treated
            // as explicit.
            game = GameSpec.FromLegacy(spec, explicitGame: false, explicitTeams: false).Normalize();
        }

        config.Game = game;
        // Each locked game path binds its flat counterpart: "lineup" binds mode, "mode" binds win,
        // and the koth.* paths bind the koth fields.
        if (!game.HostMayChange("lineup"))
        {
            config.Bound.Add("mode");
        }

        if (!game.HostMayChange("mode"))
        {
            config.Bound.Add("win");
        }

        if (!game.HostMayChange("koth.contested"))
        {
            config.Bound.Add("kothRule");
        }

        if (!game.HostMayChange("koth.hold"))
        {
            config.Bound.Add("kothNeed");
        }

        if (!game.HostMayChange("koth.decay"))
        {
            config.Bound.Add("kothDecay");
        }

        if (!game.HostMayChange("timeLimit"))
        {
            config.Bound.Add("timeLimit");
        }

        if (!game.HostMayChange("timeWin"))
        {
            config.Bound.Add("timeWin");
        }

        // Runs before the spec is applied, so Mode already reflects the game's lineup when
        // FriendlyFire is worked out below.
        config.FlatFromGame();

        if (spec == null)
        {
            config.Normalize();
            return config;
        }

        // True when the spec names a mode, or when the lineup is locked and the spec leaves
        // Enabled unset.
        bool openSpielmodus = !string.IsNullOrWhiteSpace(spec.Mode)
                              || game != null && !game.HostMayChange("lineup") && !spec.Enabled.HasValue;
        if (spec.Count.HasValue)
        {
            config.Count = spec.Count.Value;
            config.Bound.Add("count");
        }

        config.Assign = spec.Assign;
        // In coop without an open mode, friendly fire is forced on. Otherwise the spec's value
        // counts. Read as (coop && !open) || spec.FriendlyFire.
        config.FriendlyFire = config.Mode == ModeCoop && !openSpielmodus || spec.FriendlyFire;
        config.HelpEnemies = spec.HelpEnemies;
        config.EnemyBackpacks = spec.EnemyBackpacks;
        config.CarryEnemies = spec.CarryEnemies;
        config.TeamSkins = spec.TeamSkins;
        config.Grace = spec.Grace;
        if (spec.List != null)
        {
            // A null entry still adds empty strings, so each name and color stays at its team's
            // index.
            for (int i = 0; i < spec.List.Count && i < MaxCount; i++)
            {
                TeamSpec entry = spec.List[i];
                config.Names.Add(entry?.Name ?? "");
                config.Colors.Add(entry?.Color ?? "");
            }
        }

        // Normalize runs before the checks below, so a name that cleans to nothing (for example
        // "<>" or spaces) does not bind names.
        config.Normalize();
        if (MapGivesNames(config))
        {
            config.Bound.Add("names");
        }

        if (MapGivesColors(config))
        {
            config.Bound.Add("colors");
        }

        return config;
    }

    /// <summary>Welche Regeln die Karte gebunden hat, in der Reihenfolge von RuleKeys.</summary>
    internal static List<string> BoundKeys([CanBeNull] TeamConfig map)
    {
        List<string> keys = new List<string>();
        // A null map or a null Bound yields an empty list rather than null.
        if (map?.Bound == null)
        {
            return keys;
        }

        foreach (string key in RuleKeys)
        {
            if (map.Bound.Contains(key))
            {
                keys.Add(key);
            }
        }

        return keys;
    }

    internal static bool IsBound([CanBeNull] TeamConfig map, string key)
    {
        return map?.Bound != null && key != null && map.Bound.Contains(key);
    }

    internal static bool MapGivesNames([CanBeNull] TeamConfig map)
    {
        // Binding needs at least one non-empty entry. A list of only blanks counts as giving
        // nothing.
        return map?.Names != null && map.Names.Exists(n => !string.IsNullOrEmpty(n));
    }

    internal static bool MapGivesColors([CanBeNull] TeamConfig map)
    {
        return map?.Colors != null && map.Colors.Exists(n => !string.IsNullOrEmpty(n));
    }

    /// <summary>Übernimmt die von der Karte gebundenen Regeln; gemeldet wird nur, was sich ändert.</summary>
    internal List<string> ApplyMapRules([CanBeNull] TeamConfig map)
    {
        List<string> notes = new List<string>();
        if (map == null)
        {
            return notes;
        }

        if (map.Game != null)
        {
            // With no host game, before is "", so any map game produces a note.
            string before = Game != null ? JsonConvert.SerializeObject(Game, WriteSettings) : "";
            GameSpec merged = MergeGame(Game, map.Game);
            if (!string.Equals(before, JsonConvert.SerializeObject(merged, WriteSettings), StringComparison.Ordinal))
            {
                // Shows mode/lineup before and after. "–" stands for a missing host game.
                notes.Add($"Spielmodus {Game?.Mode ?? "–"}/{Game?.Lineup ?? "–"}→{merged.Mode}/{merged.Lineup}");
            }

            Game = merged;
            // Re-derives the flat fields from the merged game. Bound mode, win and koth rules
            // therefore arrive through the merge, not through per-key checks here.
            FlatFromGame();
        }

        // map.Count has already been clamped by the map's own Normalize.
        if (IsBound(map, "count") && Count != map.Count)
        {
            notes.Add($"count {Count}→{map.Count}");
            Count = map.Count;
        }

        if (IsBound(map, "names") && !SameList(Names, map.Names))
        {
            notes.Add("names");
            // Copied so that later edits to this config do not change the map's list.
            Names = new List<string>(map.Names);
        }

        if (IsBound(map, "colors") && !SameList(Colors, map.Colors))
        {
            notes.Add("colors");
            Colors = new List<string>(map.Colors);
        }

        return notes;
    }

    /// <summary>
    /// Karte über den Host: was hostMay offenlässt, bleibt beim Host, den Rest bestimmt die Karte.
    /// Ohne Host oder ohne hostMay gilt die Karte.
    /// </summary>
    internal static GameSpec MergeGame(GameSpec host, GameSpec map)
    {
        // The map's copy is cloned and normalised. With no host game, or an empty hostMay, this
        // copy is returned unchanged.
        GameSpec n = map.Clone().Normalize();
        List<string> opens = n.HostMay ?? new List<string>();
        if (host == null || opens.Count == 0)
        {
            return n;
        }

        JObject o = JObject.FromObject(n);
        JObject h = JObject.FromObject(host.Clone().Normalize());
        JObject r;
        // Two directions. If mode is open, start from the host and pull in each non-open rule from
        // the map. Otherwise start from the map and pull in each open path from the host. Example:
        // hostMay ["koth.hold"] gives the map's game with the host's koth.hold.
        if (opens.Contains("mode"))
        {
            // Modus offen: die Wahl des Hosts gilt, nur die nicht offenen Regeln kommen von der Karte.
            r = h;
            foreach (string path in GameModes.RuleKeys)
            {
                if (path != "mode" && !opens.Contains(path))
                {
                    CopyPath(o, r, path);
                }
            }
        }
        else
        {
            r = o;
            foreach (string path in opens)
            {
                CopyPath(h, r, path);
            }
        }

        // hostMay is always taken from the map, so the host's own list never widens what it may
        // change.
        r["hostMay"] = o["hostMay"]?.DeepClone();
        // Round-trips through JSON to a GameSpec, normalised once more.
        return r.ToObject<GameSpec>().Normalize();
    }

    /// <summary>
    /// Copies one dotted path, such as "koth.hold", between JSON trees.
    /// </summary>
    private static void CopyPath(JObject from, JObject to, string path)
    {
        // Walks the source. If any segment is missing or is not an object, the method returns and
        // the destination keeps its value.
        string[] p = path.Split('.');
        JToken src = from;
        foreach (string x in p)
        {
            if (!(src is JObject so) || (src = so[x]) == null)
            {
                return;
            }
        }

        JObject dst = to;
        // Creates missing or non-object intermediate nodes in the destination. Example: copying
        // "koth.hold" into {} yields {"koth":{"hold":…}}.
        for (int i = 0; i < p.Length - 1; i++)
        {
            if (!(dst[p[i]] is JObject next))
            {
                next = new JObject();
                dst[p[i]] = next;
            }

            dst = next;
        }

        // Deep-cloned so the two trees share no tokens.
        dst[p[p.Length - 1]] = src.DeepClone();
    }

    /// <summary>Die Ansicht eines Spielmodus auf die Legacy-Felder (Mode, Win, Koth…).</summary>
    internal void FlatFromGame()
    {
        // With no Game the flat fields are left as they are.
        GameSpec g = Game;
        if (g == null)
        {
            return;
        }

        Mode = g.Lineup;
        // Maps the engine to a Win value. Case labels such as WinWaves reuse Win constants whose
        // strings equal the engine names. Any engine not listed, such as the default "climb", wins
        // by helicopter.
        switch (g.Engine)
        {
            case "combat":
                // Unlimited combat is decided by score, otherwise by the last team standing.
                Win = g.Combat.Unlimited ? WinScore : WinLastTeam;
                break;
            case "koth":
                Win = g.KothR.LastStanding ? WinFirst : WinKoth;
                break;
            case WinWaves:
                Win = WinWaves;
                break;
            case WinScenario:
                Win = WinScenario;
                break;
            case "domination":
                Win = WinScore;
                break;
            case WinAssault:
                Win = WinAssault;
                break;
            case WinRace:
                Win = WinRace;
                break;
            case "objects":
                Win = g.Mode == "hotpotato" ? WinLastTeam
                    : g.Mode == WinRescue ? WinRescue : WinScore;
                break;
            case WinRounds:
                Win = WinRounds;
                break;
            case WinObjective:
                Win = WinObjective;
                break;
            case "roles":
                Win = g.Mode == "tag" ? WinScore : WinCaught;
                // Infection turns TeamSkins on. Nothing here turns it off again.
                if (g.Mode == "infection")
                {
                    TeamSkins = true;
                }

                break;
            default:
                Win = WinHelicopter;
                break;
        }

        KothRules k = g.KothR;
        KothRule = k.Contested;
        KothNeed = k.Hold;
        KothDecay = k.Decay;
        // The rounds engine reports no time limit even if the game has one set.
        TimeLimit = g.Engine == WinRounds ? 0f : g.TimeLimit;
        TimeWin = g.EffectiveTimeWin;
    }

    /// <summary>Einen Spielmodus aus den flachen Feldern zusammensetzen.</summary>
    internal static GameSpec GameFromFlat(TeamConfig c)
    {
        GameSpec g = GameSpec.FromLegacy(new TeamsSpec
        {
            Mode = c.Mode, Win = c.Win, KothRule = c.KothRule, KothNeed = c.KothNeed,
            KothDecay = c.KothDecay, TimeLimit = c.TimeLimit, TimeWin = c.TimeWin,
        }, explicitGame: false, explicitTeams: false);
        g.HostMay = null; // ohne Karte gibt es keine hostMay-Vorschrift
        return g;
    }

    /// <summary>Übernimmt die übrigen Vorgaben der Karte.</summary>
    internal void ApplyMapDefaults([CanBeNull] TeamConfig map)
    {
        // Unlike ApplyMapRules, these fields are copied unconditionally, whether or not Bound
        // lists them.
        if (map == null)
        {
            return;
        }

        Assign = map.Assign;
        FriendlyFire = map.FriendlyFire;
        Grace = map.Grace;
        HelpEnemies = map.HelpEnemies;
        EnemyBackpacks = map.EnemyBackpacks;
        CarryEnemies = map.CarryEnemies;
        TeamSkins = map.TeamSkins;
    }

    private static bool SameList([CanBeNull] List<string> a, [CanBeNull] List<string> b)
    {
        // Compares up to the longer length. Example: ["A"] and ["A", ""] are equal, while ["A"]
        // and ["B"] are not.
        int count = Math.Max(a?.Count ?? 0, b?.Count ?? 0);
        for (int i = 0; i < count; i++)
        {
            // Leer und Mangel sind dasselbe: „die Karte strich den Namen“ und „die Karte kennt Team 3 nicht“.
            string x = a != null && i < a.Count ? a[i] ?? "" : "";
            string y = b != null && i < b.Count ? b[i] ?? "" : "";
            if (!string.Equals(x, y, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    internal string ToJson()
    {
        // Game is written, Bound is not, and null fields appear as null.
        return JsonConvert.SerializeObject(this, WriteSettings);
    }

    /// <summary>Aus JSON; fehlende/verkorkte Felder auf Vorgabe, Unbekanntes ignoriert, nie eine Ausnahme.</summary>
    [CanBeNull]
    internal static TeamConfig Parse(string json)
    {
        // Blank input or input over 4096 characters is rejected before parsing. The JSON literal
        // null also yields null.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxJsonLength)
        {
            return null;
        }

        try
        {
            // When "game" is present, Normalize below lets it overwrite the flat mode, win, koth,
            // timeLimit and timeWin from the same JSON.
            TeamConfig config = JsonConvert.DeserializeObject<TeamConfig>(json, ReadSettings);
            if (config == null)
            {
                return null;
            }

            config.Normalize();
            return config;
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal TeamConfig Clone()
    {
        // MemberwiseClone is shallow, so both lists and Game are copied explicitly. Bound starts
        // empty, so the clone carries no map bindings.
        TeamConfig clone = (TeamConfig)MemberwiseClone();
        clone.Names = Names != null ? new List<string>(Names) : new List<string>();
        clone.Colors = Colors != null ? new List<string>(Colors) : new List<string>();
        clone.Game = Game?.Clone();
        clone.Bound = new HashSet<string>(StringComparer.Ordinal);
        return clone;
    }

    internal TeamConfig Normalize()
    {
        // A config without Game gets one built from its flat fields. The FlatFromGame call then
        // writes those fields back in the game's form.
        if (Game == null)
        {
            Game = GameFromFlat(this);
        }

        Game.Normalize();
        FlatFromGame();
        // These picks and clamps also catch any value the game produced that is outside the
        // allowed sets.
        Mode = Pick(Mode, Modes, ModeCoop);
        // Example: 0 becomes 2 and 12 becomes 8.
        Count = Math.Max(MinCount, Math.Min(MaxCount, Count));
        Assign = Pick(Assign, Assigns, AssignHost);
        Win = Pick(Win, Wins, WinLastTeam);
        KothRule = Pick(KothRule, KothRules, KothExclusive);
        Grace = ClampFinite(Grace, MaxGrace);
        KothNeed = ClampFinite(KothNeed, MaxKothNeed);
        TimeLimit = ClampFinite(TimeLimit, MaxTimeLimit);
        TimeWin = Pick(TimeWin, TimeWins, TimeWinAlive);
        List<string> names = new List<string>();
        if (Names != null)
        {
            // Names are cleaned and capped at MaxCount. Empty names in the middle stay as
            // placeholders, and TrimEnd drops only trailing ones.
            for (int i = 0; i < Names.Count && i < MaxCount; i++)
            {
                names.Add(CleanName(Names[i]));
            }
        }

        TrimEnd(names);
        Names = names;
        List<string> colors = new List<string>();
        if (Colors != null)
        {
            for (int i = 0; i < Colors.Count && i < MaxCount; i++)
            {
                // An invalid color becomes "" so later colors keep their team index.
                colors.Add(TryColor(Colors[i], out string hex) ? hex : "");
            }
        }

        TrimEnd(colors);
        Colors = colors;
        return this;
    }

    /// <summary>Eine Zeile für die Statusmeldung.</summary>
    internal string Summary()
    {
        // Starts with "gamemode/" when Game is set, then the flat mode. Numbers use "0.#" in the
        // invariant culture, so 90 prints as "90" and 12.5 as "12.5".
        System.Text.StringBuilder sb = new System.Text.StringBuilder(Game != null ? $"{Game.Mode}/" : "").Append(Mode);
        if (Mode == ModeTeams)
        {
            sb.Append(", ").Append(Count.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" Teams, Zuteilung ").Append(Assign);
        }

        // Free-for-all leaves the friendly-fire setting out.
        if (Mode != ModeFfa)
        {
            sb.Append(", FF ").Append(FriendlyFire ? "an" : "aus");
        }

        if (IsTeamPlay)
        {
            sb.Append(", Sieg ").Append(Win);
            // Koth details are shown only for the koth and first win conditions.
            if (Win == WinKoth || Win == WinFirst)
            {
                sb.Append(" (").Append(KothRule);
                if (KothNeed > 0f)
                {
                    sb.Append(", ").Append(KothNeed.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)).Append(" s");
                }

                if (KothDecay)
                {
                    sb.Append(", Abbau");
                }

                sb.Append(')');
            }

            if (Grace > 0f)
            {
                sb.Append(", Schonzeit ").Append(Grace.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)).Append(" s");
            }

            if (!HelpEnemies)
            {
                sb.Append(", Gegnern helfen aus");
            }

            if (!EnemyBackpacks)
            {
                sb.Append(", Gegner-Rucksäcke aus");
            }

            if (!CarryEnemies)
            {
                sb.Append(", Gegner tragen aus");
            }

            if (TeamSkins)
            {
                sb.Append(", Teamfarbe als Haut");
            }
        }

        if (TimeLimit > 0f)
        {
            sb.Append(", Zeitlimit ").Append(TimeLimit.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
                .Append(" s (dann ").Append(TimeWin).Append(')');
        }

        return sb.ToString();
    }

    /// <summary>Hexfarbe: Raute optional, drei oder sechs Stellen, Ergebnis in Großbuchstaben.</summary>
    internal static bool TryColor(string text, out string hex)
    {
        // hex is "" whenever the method returns false.
        hex = "";
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string body = text.Trim();
        if (body.StartsWith('#'))
        {
            body = body.Substring(1);
        }

        // The short form doubles each digit: "#a1f" becomes "#AA11FF".
        if (body.Length == 3)
        {
            body = new string(new[] { body[0], body[0], body[1], body[1], body[2], body[2] });
        }

        if (body.Length != 6)
        {
            return false;
        }

        foreach (char ch in body)
        {
            // Only 0-9, a-f and A-F pass.
            if (!Uri.IsHexDigit(ch))
            {
                return false;
            }
        }

        hex = "#" + body.ToUpperInvariant();
        return true;
    }

    internal static bool TryRgb(string text, out float r, out float g, out float b)
    {
        r = g = b = 0f;
        if (!TryColor(text, out string hex))
        {
            return false;
        }

        // Parses the six digits after '#' as a single integer and splits out the bytes. Example:
        // "#FF8000" gives r=1, g=128/255≈0.502, b=0.
        int v = int.Parse(hex.Substring(1), System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture);
        r = ((v >> 16) & 0xFF) / 255f;
        g = ((v >> 8) & 0xFF) / 255f;
        b = (v & 0xFF) / 255f;
        return true;
    }

    private static string Pick(string value, string[] allowed, string fallback)
    {
        // Blank or unknown values give the fallback. Matching is trimmed and case-insensitive: "
        // FFA " gives "ffa".
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        string clean = value.Trim();
        foreach (string item in allowed)
        {
            if (string.Equals(item, clean, StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
        }

        return fallback;
    }

    private static float ClampFinite(float v, float max)
    {
        // NaN, infinity and negative values become 0, and values above max become max. Example:
        // Grace 5000 becomes 3600.
        if (float.IsNaN(v) || float.IsInfinity(v) || v < 0f)
        {
            return 0f;
        }

        return v > max ? max : v;
    }

    internal static string CleanName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "";
        }

        System.Text.StringBuilder sb = new System.Text.StringBuilder(name.Length);
        foreach (char ch in name)
        {
            // Drops control characters and angle brackets before trimming.
            if (!char.IsControl(ch) && ch != '<' && ch != '>')
            {
                sb.Append(ch);
            }
        }

        string clean = sb.ToString().Trim();
        // Cuts the name to 24 characters, then trims again in case the cut ends on whitespace.
        return clean.Length > MaxNameLength ? clean.Substring(0, MaxNameLength).TrimEnd() : clean;
    }

    private static void TrimEnd(List<string> list)
    {
        // Removes trailing null or empty entries, so a list of only blanks ends up empty.
        while (list.Count > 0 && string.IsNullOrEmpty(list[list.Count - 1]))
        {
            list.RemoveAt(list.Count - 1);
        }
    }
}
