/*
 * Holds the catalog of game modes as static data and turns a mode key into a starting GameSpec.
 * Every lookup goes through Get, which trims the key, matches it case-insensitively through ById
 * and falls back to the first entry of All. Defaults then builds a fresh GameSpec from that entry:
 * it takes the entry's first lineup and fills only the rule blocks its switch names. TimeWins
 * reads the Engine and Mode of a GameSpec to list which outcomes the time limit may decide. Static
 * initialization order matters: the lineup arrays and All must be set before ById is built from
 * All.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorviNex.Format
{
    /// <summary>
    /// Der Modus-Katalog: die Spiel-Modi als DATEN. DIE REGEL: jeder Modus kann alles. Der Modus ist
    /// nur eine VORGABE mit Defaults - alles Regelbare wird im Ersteller einzeln uebersteuert
    /// (GameSpec.*Rules), die Zeitgrenze kann jedes Ergebnis entscheiden (TimeWins) und - die zweite
    /// Dimension - Merkmale koennen ueber ALLE Modi gelegt werden (Mutators).
    /// </summary>
    public static class GameModes
    {
        /// <summary>Katalog-Schluessel der Familien.</summary>
        public const string FamilyCoop = "coop";

        /// <summary>
        /// The family keys are plain strings. The same values appear again as literals in every
        /// Info entry and in Families, so changing a constant here does not change those places.
        /// </summary>
        public const string FamilyBattle = "battle";
        public const string FamilyZones = "zones";
        /// <summary>
        /// Apart from naming a family, this value also serves as a case label: the mode id "race"
        /// in Defaults and the engine "race" in TimeWins. Changing it would silently stop both
        /// matches.
        /// </summary>
        public const string FamilyRace = "race";
        /// <summary>
        /// TimeWins uses this constant as the case label for the engine "roles", so its value must
        /// keep equal to the Engine string of the role modes.
        /// </summary>
        public const string FamilyRoles = "roles";
        public const string FamilyParty = "party";

        /// <summary>Taktik: Runden mit Kaufen/Wirtschaft.</summary>
        public const string FamilyTactic = "tactic";

        /// <summary>Merkmale (Mutatoren): orthogonal zum Modus, kombinierbar mit JEDEM Engine.</summary>
        public const string MutPushOnly = "pushOnly";

        /// <summary>
        /// The mutator keys are repeated as literals in the Mutators array further down. Of the
        /// three, only MutPushOnly is ever placed by Defaults.
        /// </summary>
        public const string MutDowned = "downed";
        public const string MutKick = "kick";

        /// <summary>Modus per Katalog-Schluessel (unbekannt/leer: der erste Modus - Aufstieg).</summary>
        public static Info Get(string id)
        {
            // Trims the key, then looks it up case-insensitively through ById. For example, "  CTF
            // " finds the ctf entry. Null, empty, whitespace or unknown keys all yield All[0], the
            // climb entry. So this never returns null while All has at least one entry, and
            // callers cannot tell a fallback from a real hit here.
            return string.IsNullOrWhiteSpace(id) || !ById.TryGetValue(id.Trim(), out Info info) ? All[0] : info;
        }

        /// <summary>Ist es ein bekannter Modus-Schluessel (geschlossene Welt)?</summary>
        public static bool Known(string id)
        {
            // Applies the same trimming and case-insensitive lookup as Get, but has no fallback.
            // Known("") and Known("foo") are false, and Known(" Sumo ") is true. Use it to
            // distinguish a real key from the climb entry that Get returns on a miss.
            return !string.IsNullOrWhiteSpace(id) && ById.ContainsKey(id.Trim());
        }

        /// <summary>
        /// Zusammenstellung eines Modus auf einem frischen Laufzettel: Modus-Defaults und die erste
        /// zulaessige Spieler-Aufstellung. Der Ersteller gibt die Stellschrauben, die Defaults sind ein
        /// lebensfaehiger Ausgangspunkt.
        /// </summary>
        public static GameSpec Defaults(string id)
        {
            // Because Get falls back to climb, an empty or unknown id produces climb's defaults
            // rather than an error.
            var info = Get(id);
            // Mode is taken from the catalog entry, not from the argument, so " CTF " is stored as
            // "ctf". Lineup is Lineups[0], so the order of each lineup array decides the default.
            // For example, treasure (TeamsFfa) starts as "teams" while deathmatch (FfaTeams)
            // starts as "ffa".
            var s = new GameSpec
            {
                Mode = info.Id,
                Lineup = info.Lineups[0],
            };
            // Switches on the canonical Id. Each case creates new rule objects and, where needed,
            // a new Mutators list, so a caller that edits the returned spec does not affect later
            // calls. Properties a case leaves alone keep whatever GameSpec itself initializes. For
            // example, climb, sumo, scenario, summitflag and hotpotato set no TimeLimit here.
            switch (info.Id)
            {
                // climb only gets an empty ClimbRules block. Its catalog sibling waves has no case
                // at all; since its engine is not "combat", it ends in default with just Mode and
                // Lineup set.
                case "climb":
                    s.ClimbRules = new ClimbRules();
                    break;
                case "koth":
                    s.KothRules = new KothRules();
                    s.TimeLimit = 600f;
                    break;
                case "deathmatch":
                    // Unlike the plain combat default of one life, deathmatch gets zero Lives
                    // together with a ScoreLimit of 25 and a 600f time limit.
                    s.CombatRules = new CombatRules { Lives = 0, ScoreLimit = 25 };
                    s.TimeLimit = 600f;
                    break;
                // sumo pairs a one-life CombatRules block with the pushOnly mutator. The rule
                // block and the mutator are set independently, so either can be overridden without
                // the other.
                case "sumo":
                    s.CombatRules = new CombatRules { Lives = 1 };
                    s.Mutators = new List<string> { MutPushOnly };
                    break;
                case "scenario":
                    s.ScenarioRules = new ScenarioRules();
                    break;
                case "gungame":
                    s.CombatRules = new CombatRules { Lives = 0, RespawnDelay = 3f, SuicidePoints = 0 };
                    s.TimeLimit = 600f;
                    break;
                case "domination":
                    // domination keeps ZoneRules at its own defaults but rewrites five CombatRules
                    // fields, setting KillPoints and SuicidePoints to 0. assault, below, differs
                    // by overriding CaptureTime and BonusTime as well.
                    s.CombatRules = new CombatRules { Lives = 0, ScoreLimit = 100, KillPoints = 0, SuicidePoints = 0, RespawnDelay = 8f };
                    s.ZoneRules = new ZoneRules();
                    s.TimeLimit = 900f;
                    break;
                case "assault":
                    s.CombatRules = new CombatRules { Lives = 0, KillPoints = 0, SuicidePoints = 0, RespawnDelay = 6f };
                    // assault is the only case that sets ZoneRules fields explicitly: CaptureTime
                    // 15f and BonusTime 120f, with a short 240f time limit. Both values correspond
                    // to the zones.captureTime and zones.bonusTime keys in RuleKeys.
                    s.ZoneRules = new ZoneRules { CaptureTime = 15f, BonusTime = 120f };
                    s.TimeLimit = 240f;
                    break;
                // summitflag reuses KothRules like koth but overrides only Hold, to 5f. Unlike
                // koth's 600f, it sets no TimeLimit.
                case "summitflag":
                    s.KothRules = new KothRules
                    {
                        Hold = 5f,
                    };
                    break;
                case "skywars":
                    // skywars is the only case that touches VoidY, setting it to 0f. The
                    // combat.voidY key in RuleKeys corresponds to this field.
                    s.CombatRules = new CombatRules { Lives = 1, VoidY = 0f };
                    s.TimeLimit = 900f;
                    break;
                // royale is the only case that fills RoyaleRules, and it has the longest limit set
                // here, 1200f, shared only with summitrace.
                case "royale":
                    s.CombatRules = new CombatRules { Lives = 1 };
                    s.RoyaleRules = new RoyaleRules();
                    s.TimeLimit = 1200f;
                    break;
                case "confirmed":
                    s.CombatRules = new CombatRules { Lives = 0, ScoreLimit = 20, KillPoints = 1, SuicidePoints = 0, RespawnDelay = 5f };
                    s.ObjectRules = new ObjectRules();
                    s.TimeLimit = 600f;
                    break;
                case "ctf":
                    s.CombatRules = new CombatRules { Lives = 0, ScoreLimit = 3, KillPoints = 0, SuicidePoints = 0, RespawnDelay = 8f };
                    s.ObjectRules = new ObjectRules();
                    s.TimeLimit = 900f;
                    break;
                case "treasure":
                    s.CombatRules = new CombatRules { Lives = 0, ScoreLimit = 10, KillPoints = 0, SuicidePoints = 0, RespawnDelay = 6f };
                    s.ObjectRules = new ObjectRules();
                    s.TimeLimit = 600f;
                    break;
                case "hotpotato":
                    // hotpotato runs on the objects engine yet still gets a one-life CombatRules
                    // block and the pushOnly mutator, like sumo.
                    s.CombatRules = new CombatRules { Lives = 1, KillPoints = 0, SuicidePoints = 0 };
                    s.ObjectRules = new ObjectRules();
                    s.Mutators = new List<string> { MutPushOnly };
                    break;
                case "rescue":
                    s.CombatRules = new CombatRules { Lives = 0, KillPoints = 0, SuicidePoints = 0, RespawnDelay = 10f };
                    s.ObjectRules = new ObjectRules();
                    s.TimeLimit = 900f;
                    break;
                case "hunt":
                    s.CombatRules = new CombatRules { Lives = 0, RespawnDelay = 8f, KillPoints = 0, SuicidePoints = 0 };
                    s.RoleRules = new RoleRules { Ratio = 5, Delay = 30f };
                    s.TimeLimit = 900f;
                    break;
                case "infection":
                    s.CombatRules = new CombatRules { Lives = 0, RespawnDelay = 3f, KillPoints = 0, SuicidePoints = 0, Protect = 2f };
                    s.RoleRules = new RoleRules { Ratio = 6, Delay = 10f };
                    s.TimeLimit = 300f;
                    break;
                case "hideseek":
                    s.CombatRules = new CombatRules { Lives = 0, RespawnDelay = 2f, KillPoints = 0, SuicidePoints = 0 };
                    // Stamina = false is set by hideseek, tag, vip and prophunt. hunt and
                    // infection leave Stamina at RoleRules' own default.
                    s.RoleRules = new RoleRules { Ratio = 6, Delay = 45f, Stamina = false };
                    s.TimeLimit = 420f;
                    s.Mutators = new List<string> { MutPushOnly };
                    break;
                case "tag":
                    s.CombatRules = new CombatRules { Lives = 0, RespawnDelay = 2f, KillPoints = 0, SuicidePoints = 0 };
                    // tag uses the largest Ratio in the switch, 16, and the shortest Delay, 3f,
                    // next to pushOnly.
                    s.RoleRules = new RoleRules { Ratio = 16, Delay = 3f, Stamina = false };
                    s.TimeLimit = 300f;
                    s.Mutators = new List<string> { MutPushOnly };
                    break;
                case "vip":
                    s.CombatRules = new CombatRules { Lives = 0, RespawnDelay = 6f, KillPoints = 0, SuicidePoints = 0 };
                    s.RoleRules = new RoleRules { Ratio = 2, Delay = 0f, Stamina = false };
                    s.TimeLimit = 600f;
                    break;
                case "bomb":
                    // bomb, hostage and duel are the only cases that fill RoundRules. bomb adds
                    // MoneyRules and BombRules; hostage adds MoneyRules and ObjectRules.
                    s.CombatRules = new CombatRules { Lives = 1, KillPoints = 1, SuicidePoints = 0, Protect = 0f };
                    s.RoundRules = new RoundRules();
                    s.MoneyRules = new MoneyRules();
                    s.BombRules = new BombRules();
                    s.TimeLimit = 105f;
                    break;
                case "hostage":
                    s.CombatRules = new CombatRules { Lives = 1, KillPoints = 1, SuicidePoints = 0, Protect = 0f };
                    s.RoundRules = new RoundRules();
                    s.MoneyRules = new MoneyRules();
                    s.ObjectRules = new ObjectRules();
                    s.TimeLimit = 150f;
                    break;
                case "duel":
                    s.CombatRules = new CombatRules { Lives = 1, KillPoints = 1, SuicidePoints = 0, Protect = 0f };
                    // duel overrides six RoundRules fields, including ToWin 5 and SwapAfter 0, and
                    // gets no MoneyRules, unlike bomb and hostage.
                    s.RoundRules = new RoundRules { ToWin = 5, SwapAfter = 0, Prep = 5f, End = 4f, PrepRadius = 0f, Keep = false };
                    s.TimeLimit = 90f;
                    break;
                case "prophunt":
                    s.CombatRules = new CombatRules { Lives = 0, RespawnDelay = 3f, KillPoints = 0, SuicidePoints = 0 };
                    // prophunt is the only case that sets Touch = false, and the only one that
                    // fills DisguiseRules.
                    s.RoleRules = new RoleRules { Ratio = 4, Delay = 30f, Stamina = false, Touch = false };
                    s.DisguiseRules = new DisguiseRules();
                    s.TimeLimit = 300f;
                    break;
                case "defend":
                    s.CombatRules = new CombatRules { Lives = 0, RespawnDelay = 10f, KillPoints = 0, SuicidePoints = 0 };
                    // defend and escort share an ObjectiveRules block and the same combat
                    // settings; they differ only in TimeLimit (300f and 600f).
                    s.ObjectiveRules = new ObjectiveRules();
                    s.TimeLimit = 300f;
                    break;
                case "escort":
                    s.CombatRules = new CombatRules { Lives = 0, RespawnDelay = 10f, KillPoints = 0, SuicidePoints = 0 };
                    s.ObjectiveRules = new ObjectiveRules();
                    s.TimeLimit = 600f;
                    break;
                case "soccer":
                    s.CombatRules = new CombatRules { Lives = 0, ScoreLimit = 5, KillPoints = 0, SuicidePoints = 0, RespawnDelay = 3f, Protect = 0f };
                    s.BallRules = new BallRules();
                    s.TimeLimit = 600f;
                    s.Mutators = new List<string> { MutPushOnly };
                    break;
                // This matches the mode id "race" only because the family constant has the same
                // value. If FamilyRace changed, the race mode would fall into default and lose its
                // RaceRules.
                case FamilyRace:
                    s.RaceRules = new RaceRules();
                    s.TimeLimit = 300f;
                    break;
                // summitrace gets the same empty RaceRules as race, but a 1200f limit instead of
                // 300f.
                case "summitrace":
                    s.RaceRules = new RaceRules();
                    s.TimeLimit = 1200f;
                    break;
                // Reached by the catalog entries without their own case: waves, elimination,
                // flood, shaky, endure and dodge. All of these except waves have engine "combat"
                // and so get a one-life CombatRules block. A new combat mode added to All without
                // a case here gets the same.
                default:
                    if (info.Engine == "combat")
                        s.CombatRules = new CombatRules { Lives = 1 };
                    break;
            }
            // The returned spec is built anew on every call, and nothing in the catalog keeps a
            // reference to it.
            return s;
        }

        /// <summary>Welche Ergebnisse die Zeitgrenze je nach Engine und Modus entscheiden kann.</summary>
        public static string[] TimeWins(GameSpec g)
        {
            // Switches on the spec's Engine rather than on the catalog entry. A null spec reaches
            // default through the null-conditional access and gets {"alive","draw"}. The cases
            // "race" and "roles" come from FamilyRace and FamilyRoles.
            switch (g?.Engine)
            {
                case "koth":
                    return new[] { "koth", "draw" };
                case "combat":
                    // For combat engines, the result depends on g.Combat.Unlimited: true gives
                    // {"score","draw"}, false gives {"alive","draw"}.
                    return g.Combat.Unlimited ? new[] { "score", "draw" } : new[] { "alive", "draw" };
                case "domination":
                    return new[] { "score", "draw" };
                case "assault":
                    return new[] { "defenders" };
                case FamilyRace:
                    return new[] { "progress", "draw" };
                case "objects":
                    // Within the objects engine, hotpotato and rescue have their own answers.
                    // Every other mode on this engine in the catalog (confirmed, ctf, treasure,
                    // soccer) falls to {"score","draw"}.
                    switch (g.Mode)
                    {
                        case "hotpotato":
                            return new[] { "alive", "draw" };
                        case "rescue":
                            return new[] { "draw" };
                        default:
                            return new[] { "score", "draw" };
                    }
                case "objective":
                    // For the objective engine, defend is allowed only "alive". Any other mode
                    // here, escort in the catalog, gets only "draw".
                    return g.Mode == "defend" ? new[] { "alive" } : new[] { "draw" };
                case "rounds":
                    // For the rounds engine, duel returns "draw" before "alive", while bomb and
                    // hostage get only "defenders". The order of the arrays is kept as written.
                    return g.Mode == "duel" ? new[] { "draw", "alive" } : new[] { "defenders" };
                // Role modes split three ways: tag scores, while infection, hideseek and prophunt
                // name "survivors". The remaining role modes, hunt and vip in the catalog, fall to
                // "hunters".
                case FamilyRoles:
                    switch (g.Mode)
                    {
                        case "tag":
                            return new[] { "score" };
                        case "infection":
                        case "hideseek":
                        case "prophunt":
                            return new[] { "survivors" };
                        default:
                            return new[] { "hunters" };
                    }
                // Engines without a case, among them climb, waves and scenario from the catalog,
                // and a null spec, all end here.
                default:
                    return new[] { "alive", "draw" };
            }
        }

        /// <summary>Reihenfolge der Familien.</summary>
        public static readonly string[] Families = { "coop", "battle", "tactic", "zones", "race", "roles", "party" };

        /// <summary>
        /// These lineup arrays are shared by many Info entries and are reachable through the public
        /// Lineups field, so changing an element would change every mode using that array. They
        /// must stay declared above All: static initializers run in textual order, and if these
        /// came later the entries would get null Lineups and Defaults would fail at Lineups[0].
        /// </summary>
        private static readonly string[] Ffa = { "ffa" };
        private static readonly string[] Teams2 = { "teams" };
        private static readonly string[] Coop = { "coop" };
        private static readonly string[] CoopTeams = { "coop", "teams" };
        private static readonly string[] FfaTeams = { "ffa", "teams" };
        /// <summary>
        /// TeamsFfa holds the same two lineups as FfaTeams in the opposite order. That order alone
        /// makes "teams" the default lineup for treasure, duel and koth.
        /// </summary>
        private static readonly string[] TeamsFfa = { "teams", "ffa" };

        /// <summary>Alle Modi; der erste ist die Vorgabe.</summary>
        public static readonly Info[] All =
        {
            new Info { Id = "climb", Engine = "climb", Family = "coop", Lineups = CoopTeams, TitleDe = "Aufstieg", TitleEn = "Ascent",
                PitchDe = "Gemeinsam zum Gipfel – wie im Spiel. Mit Teams gewinnt das erste Team am Helikopter.",
                PitchEn = "Reach the summit together – like the game. With teams, the first team at the helicopter wins." },
            new Info { Id = "waves", Engine = "waves", Family = "coop", Lineups = Coop, TitleDe = "Zombie-Überleben", TitleEn = "Zombie survival",
                PitchDe = "Gegner kommen in Wellen. Übersteht alle – oder so viele wie möglich.",
                PitchEn = "Enemies come in waves. Survive them all – or as many as you can." },
            new Info { Id = "scenario", Engine = "scenario", Family = "coop", Lineups = Coop, TitleDe = "Szenario", TitleEn = "Scenario",
                PitchDe = "Eigene Siegbedingung über Merker und Zähler: Rätsel, Quests, Missionen.",
                PitchEn = "Your own win condition from flags and counters: puzzles, quests, missions." },
            new Info { Id = "elimination", Engine = "combat", Family = "battle", Lineups = FfaTeams, TitleDe = "Letzter steht", TitleEn = "Last one standing",
                PitchDe = "Wer ausfällt, ist raus. Der letzte Spieler – oder das letzte Team – gewinnt.",
                PitchEn = "Go down and you're out. The last player – or team – standing wins." },
            new Info { Id = "deathmatch", Engine = "combat", Family = "battle", Lineups = FfaTeams, TitleDe = "Deathmatch", TitleEn = "Deathmatch",
                PitchDe = "Abschüsse zählen, Respawn nach wenigen Sekunden. Wer zuerst das Punktelimit hat, gewinnt.",
                PitchEn = "Every takedown counts, respawn after a few seconds. First to the score limit wins." },
            new Info { Id = "sumo", Engine = "combat", Family = "battle", Lineups = FfaTeams, TitleDe = "Stoß-Arena", TitleEn = "Shove arena",
                PitchDe = "Kein Waffenschaden – nur stoßen. Wer aus der Arena fällt, ist raus.",
                PitchEn = "No weapon damage – only shoving. Fall out of the arena and you're out." },
            new Info { Id = "gungame", Engine = "combat", Family = "battle", Lineups = FfaTeams, TitleDe = "Waffenleiter", TitleEn = "Gun game",
                PitchDe = "Jeder Abschuss bringt die nächste Waffe. Wer mit der letzten trifft, gewinnt.",
                PitchEn = "Every takedown gives you the next weapon. Score with the last one to win." },
            new Info { Id = "skywars", Engine = "combat", Family = "battle", Lineups = FfaTeams, TitleDe = "Skywars", TitleEn = "Skywars",
                PitchDe = "Jeder startet auf seiner Insel hoch über dem Abgrund. Beute plündern, rüber, runterstoßen – der Letzte gewinnt.",
                PitchEn = "Everyone starts on their own island above the void. Loot, cross over, shove others off – last one standing wins." },
            new Info { Id = "royale", Engine = "combat", Family = "battle", Lineups = FfaTeams, TitleDe = "Battle Royale", TitleEn = "Battle royale",
                PitchDe = "Beute suchen, die Zone zieht sich zusammen – wer draußen ist, verletzt sich. Der Letzte gewinnt.",
                PitchEn = "Scavenge loot while the zone closes in – outside it hurts. Last one standing wins." },
            new Info { Id = "confirmed", Engine = "objects", Family = "battle", Lineups = FfaTeams, TitleDe = "Abschuss bestätigt", TitleEn = "Kill confirmed",
                PitchDe = "Wer fällt, lässt eine Marke fallen. Einsammeln bringt den Punkt – Teamkameraden können sie wegschnappen.",
                PitchEn = "Whoever goes down drops a tag. Collecting it scores – teammates can deny it." },
            new Info { Id = "domination", Engine = "domination", Family = "zones", Lineups = Teams2, TitleDe = "Herrschaft", TitleEn = "Domination",
                PitchDe = "Erobert Zonen A, B, C. Jede gehaltene Zone bringt Punkte – zuerst am Ziel gewinnt.",
                PitchEn = "Capture zones A, B, C. Every zone you hold scores points – first to the goal wins." },
            new Info { Id = "assault", Engine = "assault", Family = "zones", Lineups = Teams2, TitleDe = "Gipfelsturm", TitleEn = "Summit assault",
                PitchDe = "Team 1 erobert den Berg Zone für Zone, jede Zone gibt Zeit. Team 2 verteidigt bis zum Ablauf.",
                PitchEn = "Team 1 takes the mountain zone by zone, each zone adds time. Team 2 defends until time runs out." },
            new Info { Id = "summitflag", Engine = "koth", Family = "zones", Lineups = FfaTeams, TitleDe = "Gipfelfahne", TitleEn = "Summit flag",
                PitchDe = "Wer zuerst ein paar Sekunden allein auf dem Gipfel steht, pflanzt die Fahne und gewinnt.",
                PitchEn = "Whoever stands alone on the summit for a few seconds first plants the flag and wins." },
            new Info { Id = "race", Engine = "race", Family = "race", Lineups = FfaTeams, TitleDe = "Hindernisrennen", TitleEn = "Obstacle race",
                PitchDe = "Alle starten bei LOS. Checkpoints, Schleim, Ziel – Erster gewinnt oder die Schnellsten kommen weiter.",
                PitchEn = "Everyone starts at GO. Checkpoints, slime, finish – first wins or the fastest qualify." },
            new Info { Id = "summitrace", Engine = "race", Family = "race", Lineups = FfaTeams, TitleDe = "Gipfelrennen", TitleEn = "Summit race",
                PitchDe = "Eine Kletterkarte, jeder für sich: wer zuerst oben in der Zielzone ist, gewinnt.",
                PitchEn = "A climbing map, everyone for themselves: first into the finish zone at the top wins." },
            new Info { Id = "hunt", Engine = "roles", Family = "roles", Lineups = Teams2, TitleDe = "Jäger", TitleEn = "Hunters",
                PitchDe = "Wenige bewaffnete Jäger gegen viele Kletterer, die zur Rettungszone müssen. Die Jäger starten später.",
                PitchEn = "A few armed hunters against many climbers racing to the extraction zone. Hunters start later." },
            new Info { Id = "infection", Engine = "roles", Family = "roles", Lineups = Teams2, TitleDe = "Infektion", TitleEn = "Infection",
                PitchDe = "Infizierte stecken mit einer Berührung an. Überlebt bis zum Ende – oder steckt alle an.",
                PitchEn = "The infected spread it with a touch. Survive until the end – or infect everyone." },
            new Info { Id = "hideseek", Engine = "roles", Family = "roles", Lineups = Teams2, TitleDe = "Verstecken", TitleEn = "Hide and seek",
                PitchDe = "Die Sucher warten blind, alle anderen verstecken sich. Wer gefunden wird, sucht mit.",
                PitchEn = "Seekers wait blindfolded while everyone hides. Whoever is found joins the seekers." },
            new Info { Id = "tag", Engine = "roles", Family = "roles", Lineups = Ffa, TitleDe = "Fangen", TitleEn = "Tag",
                PitchDe = "Einer ist der Fänger und gibt es mit einer Berührung weiter. Jede Sekunde ohne Fänger-Rolle zählt.",
                PitchEn = "One player is it and passes it on with a touch. Every second you're not it scores." },
            new Info { Id = "vip", Engine = "roles", Family = "roles", Lineups = Teams2, TitleDe = "VIP-Flucht", TitleEn = "VIP escape",
                PitchDe = "Ein unbewaffneter VIP muss zur Rettungszone. Das eigene Team schützt den VIP, das andere jagt ihn.",
                PitchEn = "An unarmed VIP has to reach the extraction zone. Their team protects them, the other team hunts them." },
            new Info { Id = "ctf", Engine = "objects", Family = "zones", Lineups = Teams2, TitleDe = "Flaggenraub", TitleEn = "Capture the flag",
                PitchDe = "Holt die gegnerische Flagge in eure Basis – solange eure eigene daheim ist.",
                PitchEn = "Bring the enemy flag to your base – while your own is still at home." },
            new Info { Id = "treasure", Engine = "objects", Family = "zones", Lineups = TeamsFfa, TitleDe = "Beutezug", TitleEn = "Treasure run",
                PitchDe = "Schätze tauchen auf der Karte auf. Tragt sie in eure Basis – wer fällt, lässt sie liegen.",
                PitchEn = "Treasures appear around the map. Carry them to your base – go down and you drop them." },
            new Info { Id = "hotpotato", Engine = "objects", Family = "party", Lineups = Ffa, TitleDe = "Heiße Kartoffel", TitleEn = "Hot potato",
                PitchDe = "Einer hält die Bombe und gibt sie per Berührung weiter. Wer sie hält, wenn sie hochgeht, ist raus.",
                PitchEn = "One player holds the bomb and passes it by touch. Whoever holds it when it blows is out." },
            new Info { Id = "rescue", Engine = "objects", Family = "coop", Lineups = Coop, TitleDe = "Bergung", TitleEn = "Rescue",
                PitchDe = "Verletzte und Ausrüstung liegen verstreut. Tragt sie gemeinsam zur Rettungszone, bevor die Zeit abläuft.",
                PitchEn = "Casualties and gear are scattered around. Carry them to the rescue zone together before time runs out." },
            new Info { Id = "bomb", Engine = "rounds", Family = "tactic", Lineups = Teams2, TitleDe = "Sprengsatz", TitleEn = "Bomb defusal",
                PitchDe = "Runden wie bei Counter-Strike: Angreifer legen die Bombe an A oder B, Verteidiger entschärfen. Geld, Kauftheken, Seitenwechsel.",
                PitchEn = "Rounds like Counter-Strike: attackers plant the bomb at A or B, defenders defuse it. Money, buy counters, side swap." },
            new Info { Id = "hostage", Engine = "rounds", Family = "tactic", Lineups = Teams2, TitleDe = "Bergungsmission", TitleEn = "Hostage rescue",
                PitchDe = "Runden: Angreifer tragen die Geiseln zur Rettungszone, Verteidiger halten sie fest. Ein Leben je Runde.",
                PitchEn = "Rounds: attackers carry the hostages to the rescue zone, defenders keep them. One life per round." },
            new Info { Id = "duel", Engine = "rounds", Family = "tactic", Lineups = TeamsFfa, TitleDe = "Duell-Arena", TitleEn = "Duel arena",
                PitchDe = "1 gegen 1 oder 2 gegen 2 in kurzen Runden. Wer zuerst die nötigen Runden gewinnt, gewinnt das Duell.",
                PitchEn = "1v1 or 2v2 in short rounds. First to win enough rounds wins the duel." },
            new Info { Id = "prophunt", Engine = "roles", Family = "roles", Lineups = Teams2, TitleDe = "Prop Hunt", TitleEn = "Prop hunt",
                PitchDe = "Die Versteckten verwandeln sich in Kisten, Fässer, Koffer der Karte. Die Sucher schießen auf alles Verdächtige – daneben kostet Leben, und die Hupe verrät die Verstecke.",
                PitchEn = "Hiders turn into the map's crates, barrels and suitcases. Seekers shoot anything suspicious – misses cost health, and the horn gives hiders away." },
            new Info { Id = "defend", Engine = "objective", Family = "coop", Lineups = Coop, TitleDe = "Verteidigung", TitleEn = "Defense",
                PitchDe = "Schützt das Lagerfeuer (oder den Funkmast), bis die Zeit um ist. Gegner in seiner Nähe beschädigen es.",
                PitchEn = "Protect the campfire (or radio mast) until time runs out. Enemies near it damage it." },
            new Info { Id = "escort", Engine = "objective", Family = "coop", Lineups = Coop, TitleDe = "Eskorte", TitleEn = "Escort",
                PitchDe = "Ein Wagen fährt nur, wenn ihr dabei seid – Gegner halten ihn auf. Bringt ihn ans Ziel, bevor die Zeit abläuft.",
                PitchEn = "A cart only moves while you're with it – enemies stop it. Get it to the goal before time runs out." },
            new Info { Id = "soccer", Engine = "objects", Family = "party", Lineups = Teams2, TitleDe = "Bergfußball", TitleEn = "Mountain football",
                PitchDe = "Ein großer Ball, zwei Tore, steile Hänge. Die rechte Maustaste tritt (der Kick des Spiels), Hineinlaufen dribbelt – Tore zählen.",
                PitchEn = "A big ball, two goals, steep slopes. Right mouse kicks (the game's own kick), running into the ball dribbles – goals score." },
            new Info { Id = "koth", Engine = "koth", Family = "zones", Lineups = TeamsFfa, TitleDe = "King of the Hill", TitleEn = "King of the Hill",
                PitchDe = "Haltet die Zone am längsten. Optional wandert sie über die Karte.",
                PitchEn = "Hold the zone the longest. Optionally it moves around the map." },
            new Info { Id = "flood", Engine = "combat", Family = "party", Lineups = FfaTeams, TitleDe = "Flut", TitleEn = "Flood",
                PitchDe = "Wasser oder Lava steigt. Wer zuletzt trocken ist, gewinnt.",
                PitchEn = "Water or lava rises. Whoever stays dry the longest wins." },
            new Info { Id = "shaky", Engine = "combat", Family = "party", Lineups = FfaTeams, TitleDe = "Wackelboden", TitleEn = "Crumbling floor",
                PitchDe = "Felder fallen beim Betreten. Wer zuletzt oben steht, gewinnt.",
                PitchEn = "Tiles drop when stepped on. Last one up top wins." },
            new Info { Id = "endure", Engine = "combat", Family = "party", Lineups = FfaTeams, TitleDe = "Durchhalten", TitleEn = "Hang on",
                PitchDe = "Alle an der Wand, die Ausdauer schwindet. Wer fällt, ist raus.",
                PitchEn = "Everyone on the wall, stamina drains. Fall and you're out." },
            new Info { Id = "dodge", Engine = "combat", Family = "party", Lineups = FfaTeams, TitleDe = "Steinschlag", TitleEn = "Rockfall",
                PitchDe = "Werfer schießen Brocken. Ausweichen – der letzte gewinnt.",
                PitchEn = "Launchers fire boulders. Dodge – the last one standing wins." },
        };

        /// <summary>
        /// Built from All, so this must stay below All in the source; otherwise All would still be
        /// null when ToDictionary runs. Ids that collide when compared case-insensitively make
        /// ToDictionary throw, which surfaces as a type initialization failure on the first use of
        /// GameModes.
        /// </summary>
        private static readonly Dictionary<string, Info> ById = All.ToDictionary(i => i.Id, StringComparer.OrdinalIgnoreCase);

        /// <summary>Alle Merkmal-Schluessel.</summary>
        public static readonly string[] Mutators = { "pushOnly", "downed", "kick" };

        /// <summary>Alle regelbaren Schluessel.</summary>
        public static readonly string[] RuleKeys =
        {
            "mode", "lineup", "timeLimit", "timeWin",
            "koth.hold", "koth.contested", "koth.decay", "koth.rotate",
            "combat.lives", "combat.scoreLimit", "combat.respawnDelay",
            "zones.captureTime", "zones.bonusTime",
            "race.win", "race.qualify", "race.onFall",
            "roles.ratio", "roles.delay",
            "combat.voidY", "objects.returnTime",
            "royale.wait", "royale.shrink",
            "rounds.toWin", "rounds.swapAfter", "rounds.prep",
            "money.start", "bomb.fuse",
            "objective.hp", "objective.speed",
            "disguise.taunt", "disguise.tauntEvery",
            "mutators",
        };

        /// <summary>Ein Katalog-Eintrag.</summary>
        public sealed class Info
        {
            /// <summary>
            /// The catalog key. It must be unique ignoring case, is stored as GameSpec.Mode by
            /// Defaults, and is the label Defaults switches on.
            /// </summary>
            public string Id;
            /// <summary>
            /// Defaults checks this for "combat" in its default case; TimeWins switches on the
            /// matching Engine of a GameSpec.
            /// </summary>
            public string Engine;
            /// <summary>
            /// Holds one of the family keys, written as a literal in each entry rather than through
            /// the Family constants.
            /// </summary>
            public string Family;
            /// <summary>
            /// Defaults picks the first element as the starting lineup. Each array is shared with
            /// other entries, so it must not be changed through one entry.
            /// </summary>
            public string[] Lineups;
            /// <summary>
            /// The German and English display title pair, followed by a matching pitch pair. None
            /// of these fields are read by the lookup or defaults code.
            /// </summary>
            public string TitleDe;
            public string TitleEn;
            public string PitchDe;
            public string PitchEn;

            /// <summary>Der Katalog-Schluessel unter anderem Namen (wie <see cref="Id"/>).</summary>
            public string Name => Id;
        }
    }
}
