/*
 * Static data shared by every EditorUi instance: colour constants, option tables, scratch buffers
 * and caches. Most option tables pair a stored value with a German and an English label, or list
 * plain key strings where position 0 often means "none". The buffers and dictionaries are
 * allocated once and reused, so their contents carry over between uses. Within this file, static
 * initializers run in textual order. Their order relative to initializers in other partial parts
 * of EditorUi is not specified, so an initializer here must not read a static field declared in
 * another part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorviNex.Expedition;
using UnityEngine;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        private static readonly Color OvAlignKey = new(0.3f, 0.95f, 1f);
        /// <summary>
        /// Nine cell indices, 0 through 8, in ascending order.
        /// </summary>
        private static readonly int[] AlignCells = { 0, 1, 2, 3, 4, 5, 6, 7, 8 };

        private static readonly Color OvBiomeBoxColor = new(0.95f, 0.95f, 0.95f, 0.85f);
        private static readonly Color OvBiomePlane = new(1f, 0.3f, 0.25f, 0.9f);
        private static readonly Color OvBiomePlaneFill = new(1f, 0.3f, 0.25f, 0.1f);
        private static readonly Color OvBiomeBlocked = new(1f, 0.3f, 0.25f, 0.45f);
        private static readonly Color OvBiomeTransition = new(1f, 0.75f, 0.3f, 0.8f);
        /// <summary>
        /// Two-point scratch line that is shared statically, so each use overwrites what the
        /// previous one stored.
        /// </summary>
        private static readonly Vector3[] _ovBiomeLine = new Vector3[2];

        /// <summary>
        /// Ordinal comparison is case-sensitive, so keys that differ only in letter case get
        /// separate GUIContent entries.
        /// </summary>
        private static readonly Dictionary<string, GUIContent> _contents = new(StringComparer.Ordinal);

        /// <summary>
        /// No comparer is passed, so MeasureKey's own equality decides whether a cached size is
        /// reused.
        /// </summary>
        private static readonly Dictionary<MeasureKey, Vector2> _measured
            = new Dictionary<MeasureKey, Vector2>();

        /// <summary>
        /// Keyed by exact float value, so 1f and 1.0001f become two entries, and each distinct size
        /// adds one cached option array.
        /// </summary>
        private static readonly Dictionary<float, GUILayoutOption[]> _spaceHeight = new();
        private static readonly Dictionary<float, GUILayoutOption[]> _spaceWidth = new();
        /// <summary>
        /// Value-tuple keys compare each of the four parts, and two null strings count as equal. A
        /// cached string is reused only when the number, both strings and the flag all match.
        /// </summary>
        private static readonly Dictionary<(float, string, string, bool), string> _numFmt = new();

        /// <summary>
        /// Fixed-length point buffers for two, three and five points, reused instead of allocating
        /// new arrays.
        /// </summary>
        private static readonly UnityEngine.Vector3[] OvBuf2 = new UnityEngine.Vector3[2];
        private static readonly UnityEngine.Vector3[] OvBuf3 = new UnityEngine.Vector3[3];
        private static readonly UnityEngine.Vector3[] OvBuf5 = new UnityEngine.Vector3[5];

        /// <summary>
        /// The array position is each shape's index: Rect is 0, Round is 1 and Free is 2.
        /// </summary>
        private static readonly EditorTools.DrawShape[] ShapeBarItems =
            { EditorTools.DrawShape.Rect, EditorTools.DrawShape.Round, EditorTools.DrawShape.Free };

        /// <summary>
        /// The action lists differ per context. Only the world list has "loot", and only the first
        /// list has "follow" and "hostile".
        /// </summary>
        private static readonly string[] DlgActionKinds =
            { "give", "take", "heal", "flag", "unflag", "add", "sub", "waves", "teleport", "follow", "hostile" };
        private static readonly string[] DlgWorldActionKinds =
            { "flag", "unflag", "add", "sub", "give", "loot", "take", "heal", "teleport", "waves" };
        /// <summary>
        /// Pickup actions are a six-entry subset of the world actions.
        /// </summary>
        private static readonly string[] DlgPickupActionKinds = { "flag", "unflag", "add", "sub", "give", "waves" };
        private static readonly string[] DlgTemplateKinds = { "simple", "trade", "gift", "waves" };
        /// <summary>
        /// Entry 0 is the empty string. "item" and "!item", like "flag" and "!flag", are distinct
        /// strings to any exact-match lookup.
        /// </summary>
        private static readonly string[] DlgCondKinds = { "", "item", "!item", "flag", "!flag", "count" };

        /// <summary>
        /// Four increments in ascending order.
        /// </summary>
        private static readonly float[] DockSteps = { 0.1f, 0.5f, 1f, 5f };

        /// <summary>
        /// Index 0 holds null rather than a Site value, so the three sites sit at indices 1 to 3.
        /// </summary>
        private static readonly CampPlatform.Site?[] PlatformViews =
            { null, CampPlatform.Site.Camp, CampPlatform.Site.Start, CampPlatform.Site.Summit };

        private static readonly string[] GmRaceWins = { "first", "qualify", "all" };
        private static readonly string[] GmRaceFalls = { "checkpoint", "eliminate" };
        private static readonly string[] GmContested = { "exclusive", "majority" };
        private static readonly string[] GmMutatorList = { "pushOnly", "downed", "kick" };

        /// <summary>
        /// Each entry is the stored material name plus German and English labels, and the first
        /// entry's value is empty. Names such as "M_Rock_peak Snow" and "M_Rock_Volcano-Snow"
        /// contain a space and a hyphen, so they must match character for character.
        /// </summary>
        private static readonly (string val, string de, string en)[] PrimMaterialChoices =
        {
            ("", "Weiß / Aussehen", "White / look"), ("M_Basalt", "Basalt", "Basalt"),
            ("M_Basalt_Red", "Basalt rötlich", "Reddish basalt"), ("M_Basalt_Blue", "Basalt bläulich", "Bluish basalt"),
            ("M_Rock_Volcano", "Vulkanfels", "Volcanic rock"), ("M_Rock_Volcano_Hot", "Glutfels", "Glowing rock"),
            ("M_Rock_Volcano-Snow", "Vulkanfels + Schnee", "Volcanic rock + snow"),
            ("M_Rock", "Fels (Dschungel)", "Rock (jungle)"), ("M_SaltRock", "Salzfels (Strand)", "Salt rock (beach)"),
            ("M_RealSaltRock", "Salzfels hell", "Light salt rock"), ("M_Rock_ice", "Eisfels", "Ice rock"),
            ("M_Rock_peak Snow", "Gipfelschnee", "Summit snow"), ("M_RedRock", "Roter Fels (Mesa)", "Red rock (mesa)"),
            ("M_DesertRock", "Wüstenfels", "Desert rock"), ("M_Forest_rock", "Waldfels (Roots)", "Forest rock (roots)"),
            ("M_SwampRock_Swampy", "Sumpffels", "Swamp rock"), ("M_Petrified_Stone", "Versteinert", "Petrified"),
            ("M_Petrified_StoneBricks", "Steinziegel", "Stone bricks"), ("M_Driftwood", "Treibholz", "Driftwood"),
            ("M_Deadwood", "Totholz", "Deadwood"), ("M_Lava", "Lava", "Lava")
        };

        /// <summary>
        /// Values mix three forms: single material names, a comma-joined pair of materials, and
        /// '#'-prefixed colour strings. The first entry is null, labelled None.
        /// </summary>
        private static readonly (string val, string de, string en)[] ShakyWarnChoices =
        {
            (null, "Keine", "None"), ("M_Rock_Volcano_Hot,M_Lava", "Glut → Lava", "Embers → lava"),
            ("M_Lava", "Glühende Lava", "Glowing lava"), ("M_Rock_Volcano_Hot", "Glutfels", "Glowing rock"),
            ("#FF6A1A", "Orange", "Orange"), ("#E8403A", "Rot", "Red"), ("#FFD23A", "Gelb", "Yellow"),
            ("#F4F4F4", "Weiß", "White")
        };

        /// <summary>
        /// Sound values carry a "game:" prefix, and null is the silent choice.
        /// </summary>
        private static readonly (string val, string de, string en)[] ShakySoundChoices =
        {
            (null, "Still", "Silent"), ("game:SFXI Bridge Break 5", "Stein bricht", "Stone breaks"),
            ("game:SFXI Piton Break 1", "Stein bricht (leise)", "Stone breaks (quiet)"),
            ("game:SFXI ScoutMaster Climb 2", "Geröll", "Rubble"), ("game:SFXI Bridge Break 1", "Holz bricht", "Wood breaks"),
            ("game:SFXI Break Coconut 2", "Kiste zerbricht", "Crate breaks")
        };

        private static readonly (string val, string de, string en)[] ShakyWarnSoundChoices =
        {
            (null, "Still", "Silent"), ("game:SFXI Equip Torch 3", "Glut knistert", "Embers crackle"),
            ("game:SFXI Piton Break 2", "Knacks", "Snap"), ("game:SFXI Dmg Fire 1", "Zischen", "Hiss"),
            ("game:SFXI Footstep Vulcano Rock 1", "Steinchen", "Pebbles")
        };

        /// <summary>
        /// Starts at -1, a value that no non-negative version number equals.
        /// </summary>
        private static int _availVersion = -1;

        private static readonly float[] InScaleSteps = { 0.5f, 1f, 1.5f, 2f, 3f };

        /// <summary>
        /// Kept as a static delegate, so the same instance is passed on every use instead of a new
        /// lambda each time.
        /// </summary>
        private static readonly Func<float, string> DpScaleLabel = x => NumFmt(x, "0.#", "×");

        /// <summary>
        /// Kind is not unique. "hot" appears twice, once as Heat with default 0.02 and once as
        /// Cooling with default -0.05, so a lookup by kind alone reaches the first entry, and the
        /// two can only be told apart by position or by Default.
        /// </summary>
        private static readonly (string Kind, string NameG, string NameE, float Default)[] EffectKinds =
        {
            ("hot", "Hitze", "Heat", 0.02f), ("hot", "Kühlen (Hitze abbauen)", "Cooling (drain heat)", -0.05f),
            ("cold", "Kälte", "Cold", 0.02f),
            ("poison", "Gift", "Poison", 0.02f), ("drowsy", "Müdigkeit", "Drowsiness", 0.02f),
            ("curse", "Fluch", "Curse", 0.02f), ("injury", "Verletzung", "Injury", 0.02f),
            ("hunger", "Hunger", "Hunger", 0.02f), ("thorns", "Dornen", "Thorns", 0.02f),
            ("spores", "Sporen", "Spores", 0.02f), ("healall", "Heilung", "Healing", 0.1f),
            ("stamina", "Unendlich Ausdauer", "Infinite stamina", 0f),
            ("invincible", "Unverwundbar", "Invincible", 0f), ("fog", "Nebel (Sicht drinnen)", "Fog (view inside)", 1f),
            ("fogvolume", "Nebelkörper (sichtbar)", "Fog volume (visible)", 0f),
            ("dark", "Dunkelheit", "Darkness", 0.05f),
            ("sky", "Himmel (je Spieler)", "Sky (per player)", 0f), ("trigger", "Auslöser beim Betreten", "Trigger on entry", 0f),
            ("push", "Schubs (Wind, Förderband)", "Push (wind, conveyor)", 15f),
            ("gravity", "Schwerkraft (Sprünge)", "Gravity (jumps)", 0.5f),
            ("planet", "Schwerkraftfeld (Planet)", "Gravity field (planet)", 1f),
            ("hit", "Treffer beim Betreten", "Hit on entry", 0f),
            ("launch", "Abschuss (Sprungpolster)", "Launch (jump pad)", 0f),
            ("hold", "Haltezone (King of the Hill)", "Hold zone (King of the Hill)", 60f),
            ("eliminate", "Ausscheidezone (raus)", "Elimination zone (out)", 0f),
            ("spectate", "Zuschauerplatz (wer raus ist)", "Spectator area (players who are out)", 0f),
            ("arena", "Spielfeld (Zuschauer verboten)", "Arena (no spectators)", 0f),
            ("capture", "Eroberungszone (A, B, C)", "Capture zone (A, B, C)", 1f),
            ("extract", "Rettungszone (Jäger, VIP, Bergung)", "Extraction zone (hunters, VIP, rescue)", 0f),
            ("base", "Basis (Flaggenraub, Beutezug)", "Base (CTF, treasure)", 0f),
            ("treasure", "Schatz-Fundort", "Treasure spot", 0f), ("victim", "Bergungsgut / Geisel", "Rescue item / hostage", 0f),
            ("bombsite", "Bombenzone (Sprengsatz A, B)", "Bomb site (A, B)", 1f),
            ("defend", "Schützen (Verteidigung)", "Defend (defense)", 0f),
            ("escort", "Wegpunkt (Eskorte)", "Waypoint (escort)", 1f), ("goal", "Tor (Bergfußball)", "Goal (football)", 0f),
            ("ball", "Anstoß (Bergfußball)", "Kick-off (football)", 0f), ("start", "Parcours: Start", "Course: start", 3f),
            ("checkpoint", "Parcours: Checkpoint", "Course: checkpoint", 1f),
            ("respawn", "Parcours: zurück zum Checkpoint", "Course: back to checkpoint", 0f),
            ("finish", "Parcours: Ziel", "Course: finish", 0f),
            ("wavespawn", "Spawnzone (Wellen-Gegner A, B …)", "Spawn zone (wave enemies A, B …)", 1f)
        };

        /// <summary>
        /// Three zeros, shared and reused.
        /// </summary>
        private static readonly float[] InZero3 = { 0f, 0f, 0f };

        /// <summary>
        /// Every kind in EffectKinds appears in one of the four named groups or in
        /// GameModeEffectKinds. The last group has null instead of a kind list, and its 19 kinds
        /// match GameModeEffectKinds one for one.
        /// </summary>
        private static readonly (string De, string En, string[] Kinds)[] EffectGroups =
        {
            ("Zustände", "Afflictions",
                new[] { "hot", "cold", "poison", "drowsy", "curse", "injury", "hunger", "thorns", "spores", "healall" }),
            ("Spieler", "Players", new[] { "stamina", "invincible" }),
            ("Sicht & Himmel", "View & sky", new[] { "fog", "fogvolume", "dark", "sky" }),
            ("Auslöser & Bewegung", "Triggers & movement",
                new[] { "trigger", "push", "gravity", "planet", "hit", "launch" }),
            ("Spielmodus (Karte › Spielmodus)", "Game mode (Map › Game mode)", null)
        };

        /// <summary>
        /// -1 is the starting value, before any other number is stored.
        /// </summary>
        private static int _inBarkLoc = -1;

        /// <summary>
        /// Index 0 is the empty key, followed by three surface keys.
        /// </summary>
        private static readonly string[] InSurfaceKeys = { "", "ice", "slippery", "slide" };

        /// <summary>
        /// Built once at type initialization from two spaces plus the result of Mut("m").
        /// </summary>
        private static readonly string InSizeUnit = "  " + Mut("m");

        /// <summary>
        /// Four slots numbered 0 to 3, then -1 in the last position.
        /// </summary>
        private static readonly int[] MpPlanSlots = { 0, 1, 2, 3, -1 };

        private static readonly System.Collections.Generic.List<string> MatRecent = new();

        /// <summary>
        /// Entry 0 is empty, and the other five are material names.
        /// </summary>
        private static readonly string[] MatSounds = { "", "M_Rock", "M_SaltRock", "M_DesertSand", "M_Rock_ice", "M_Rock_Volcano" };

        private static int _patternLabelsLoc = -1;

        /// <summary>
        /// The steps are not symmetric. There are two negative values, -90 and -30, and four
        /// positive values from 15 up to 120.
        /// </summary>
        private static readonly float[] RotSpeedSteps = { -90f, -30f, 15f, 30f, 60f, 120f };

        private static readonly System.Collections.Generic.Dictionary<float, string> RotSpeedTexts = new();

        /// <summary>
        /// Caches each label per value, so the string for a value is formatted only once.
        /// </summary>
        private static readonly System.Func<float, string> RotSpeedLabel = v =>
        {
            // Uses the "0" format with the invariant culture, so -30 becomes "-30", 120 becomes
            // "120", and 15.6 would round to "16", whatever the system locale.
            if (!RotSpeedTexts.TryGetValue(v, out var s)) RotSpeedTexts[v] = s = v.ToString("0", CultureInfo.InvariantCulture);
            return s;
        };

        /// <summary>
        /// Three path modes, with "pingpong" at index 0.
        /// </summary>
        private static readonly string[] PathModes = { "pingpong", "loop", "once" };

        /// <summary>
        /// Index 0 is the empty kind.
        /// </summary>
        private static readonly string[] InClockKinds = { "", "course", "flag" };

        /// <summary>
        /// Shape values use the "prim:" prefix, the same form as the "prim:sphere" entry in
        /// BallModelChoices.
        /// </summary>
        private static readonly string[] InEmitShapes = { "prim:sphere", "prim:cube", "prim:cylinder", "prim:capsule", "prim:cone", "prim:torus" };

        private static readonly UnityEngine.Color OvMusicViolet = new(0.78f, 0.55f, 1f);

        private static readonly UnityEngine.Color OvMusicOff = new(0.6f, 0.6f, 0.6f, 0.55f);

        private static readonly string[] NpcFactions = { "hostile", "neutral", "friendly" };

        /// <summary>
        /// The NPC option lists are independent string tables. Every entry in NpcKinds also appears
        /// in the "Afflictions" group of EffectGroups.
        /// </summary>
        private static readonly string[] NpcBrains = { "melee", "ranged", "wander", "idle", "pet" };
        private static readonly string[] NpcKinds = { "injury", "poison", "cold", "hot", "drowsy", "spores", "curse" };
        private static readonly string[] NpcRoles = { "idle", "walk", "run", "attack", "hit", "death", "talk" };
        private static readonly string[] NpcProjectiles = { "stone", "arrow", "bolt", "bullet", "spell" };

        /// <summary>
        /// Case-insensitive set, so "HOLD" and "hold" both count as game-mode kinds. It holds
        /// exactly the 19 kinds from "hold" to "wavespawn" in EffectKinds.
        /// </summary>
        internal static readonly System.Collections.Generic.HashSet<string> GameModeEffectKinds =
            new(System.StringComparer.OrdinalIgnoreCase)
            {
                "hold", "eliminate", "spectate", "arena", "capture", "extract", "base", "treasure", "victim",
                "bombsite", "defend", "escort", "goal", "ball", "start", "checkpoint", "respawn", "finish",
                "wavespawn"
            };

        /// <summary>
        /// Keyed case-insensitively, so names that differ only in case share one cached flag.
        /// </summary>
        private static readonly Dictionary<string, bool> SpawnerCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// German category names in a fixed sequence, where an entry's index is its position in the
        /// order. "Spawner" and "Beute &amp; Spawner" are separate entries.
        /// </summary>
        private static readonly string[] KategorieOrdnung = new[]
        {
            "Spielmodus", "Gelände", "Felsmassen", "Streuflächen", "Flächen",
            "Felsen", "Felsformationen", "Bäume & Stämme", "Pflanzen & Büsche", "Ranken & Moos",
            "Pilze", "Wege & Brücken", "Bauwerke & Ruinen", "Spawner", "Kisten", "Werfer",
            "Beute & Spawner", "Gegenstände", "Lagerfeuer & Spielfluss", "Licht & Wasser",
            "Gefahren & Wetter", "Gegner & Tiere", "Fallen & Gefahren", "Giftpflanzen & Dornen"
        };
        private static readonly UnityEngine.Color OvScatterBlue = new(0.29f, 0.64f, 0.87f);

        private static readonly UnityEngine.Color OvPlaneCyan = new(0.4f, 0.9f, 1f);

        private static readonly UnityEngine.Color OvCarryPink = new(1f, 0.6f, 0.9f, 0.9f);

        private static readonly UnityEngine.Color OvWindBlue = new(0.55f, 0.75f, 1f);

        private static readonly UnityEngine.Color OvZoneCyan = new(0.4f, 1f, 0.9f);

        private static readonly Color OvGloomViolet = new(0.7f, 0.5f, 1f);

        private static readonly UnityEngine.Color OvHeatYellow = new(1f, 0.8f, 0.3f);

        private static readonly UnityEngine.Color OvFireOrange = new(1f, 0.58f, 0.25f);

        private static readonly UnityEngine.Color OvSpawnGreen = new(0.4f, 0.9f, 0.5f);

        private static readonly UnityEngine.Color OvWeatherBlue = new(0.55f, 0.8f, 1f);

        private static readonly UnityEngine.Color OvSummitGold = new(1f, 0.86f, 0.3f);

        private static readonly UnityEngine.Color OvPortalCyan = new(0.45f, 0.85f, 1f);

        /// <summary>
        /// Twelve corner pairs over corners 0 to 7. Each pair differs in exactly one bit (1, 2 or
        /// 4), so it joins two corners that differ along a single axis. For example, {0,4} and
        /// {3,7} both differ by 4.
        /// </summary>
        private static readonly int[,] OvFogWallEdges = { { 0, 1 }, { 2, 3 }, { 4, 5 }, { 6, 7 }, { 0, 2 }, { 1, 3 }, { 4, 6 }, { 5, 7 }, { 0, 4 }, { 1, 5 }, { 2, 6 }, { 3, 7 } };
        /// <summary>
        /// Preallocated for four points.
        /// </summary>
        private static readonly List<UnityEngine.Vector3> OvFogWallSide = new(4);

        /// <summary>
        /// Starts false, as does ShowGameZones.
        /// </summary>
        internal static bool ShowSkyZones;

        internal static bool ShowGameZones;

        private static readonly Color OvSpawnZoneRed = new(1f, 0.38f, 0.32f);
        private static readonly Color OvGameZoneOrange = new(1f, 0.66f, 0.2f);

        /// <summary>
        /// Starts true, as does ShowTeleports.
        /// </summary>
        internal static bool ShowGravityFields = true;
        private static readonly Color OvPlanetViolet = new(0.72f, 0.55f, 1f);
        /// <summary>
        /// 65 points is enough for a 64-segment loop whose last point repeats the first.
        /// </summary>
        private static readonly Vector3[] OvCircleBuf = new Vector3[65];
        internal static bool ShowTeleports = true;
        private static readonly UnityEngine.Color OvEmitOrange = new(1f, 0.62f, 0.2f);
        /// <summary>
        /// List capacity is preallocated at 42 points.
        /// </summary>
        private static readonly System.Collections.Generic.List<UnityEngine.Vector3> OvEmitPath = new(42);

        /// <summary>
        /// Point arrays pooled by an int key, so arrays of the same key are reused.
        /// </summary>
        private static readonly Dictionary<int, Vector3[]> OvExactPool = new();

        private static readonly string[] OvAxisNames = { "X", "Y", "Z" };

        private static readonly List<Renderer> OvRenderers = new List<Renderer>();
        private static readonly List<Collider> OvBrushColliders = new(4);
        /// <summary>
        /// Read as a Unity layer mask, -1 has every bit set.
        /// </summary>
        private static int _drapeMask = -1;
        /// <summary>
        /// Fixed array of 48 hits, so a non-allocating physics query into it returns at most 48
        /// hits.
        /// </summary>
        private static readonly RaycastHit[] OvGroundHits = new RaycastHit[48];

        /// <summary>
        /// The first two arrays are closed five-index loops, 0-1-3-2-0 over corners with bit 4
        /// clear and 4-5-7-6-4 over corners with bit 4 set. The last four join each corner to its
        /// partner four higher, giving twelve edges in total.
        /// </summary>
        private static readonly int[][] OvBoxEdges =
        {
            new[] { 0, 1, 3, 2, 0 }, new[] { 4, 5, 7, 6, 4 }, new[] { 0, 4 }, new[] { 1, 5 }, new[] { 2, 6 }, new[] { 3, 7 }
        };
        private static readonly Vector3[] _ovBoxCorners = new Vector3[8];
        /// <summary>
        /// Sized from OvBoxEdges.Length, which is 6, with each inner array null until assigned.
        /// This works only because OvBoxEdges is initialized earlier in this file; moving this line
        /// above it would throw during type initialization.
        /// </summary>
        private static readonly Vector3[][] _ovBoxEdgeBuf = new Vector3[OvBoxEdges.Length][];

        /// <summary>
        /// Each entry holds a face normal, two in-face axes and a camera view. For all six entries,
        /// Vector3.Cross of the second and third vectors gives the negated normal. For example,
        /// Cross(right, forward) is down for the up face.
        /// </summary>
        private static readonly (Vector3, Vector3, Vector3, EditorCamera.View)[] OvCubeFaces =
        {
            (Vector3.up, Vector3.right, Vector3.forward, EditorCamera.View.Oben),
            (Vector3.down, Vector3.right, Vector3.back, EditorCamera.View.Unten),
            (Vector3.back, Vector3.right, Vector3.up, EditorCamera.View.Vorne),
            (Vector3.forward, Vector3.left, Vector3.up, EditorCamera.View.Hinten),
            (Vector3.right, Vector3.forward, Vector3.up, EditorCamera.View.Rechts),
            (Vector3.left, Vector3.back, Vector3.up, EditorCamera.View.Links)
        };

        /// <summary>
        /// Starts with an empty id, then adds BiomeFit.GameBiomes in their order, so game biomes
        /// begin at index 1.
        /// </summary>
        private static readonly List<string> PaPresetBiomeIds = new(new[] { "" }.Concat(BiomeFit.GameBiomes));

        private static readonly (string, string, string)[] TauntSoundChoices =
        {
            (null, "Hupe", "Air horn"), ("game:SFXI Jingle", "Glöckchen", "Bells"),
            ("game:SFXI Bonk 2", "Bonk", "Bonk"), ("game:SFXI Boarding Pass 1", "Gong", "Chime")
        };

        private static readonly EditorTools.RockBrushMode[] RockBrushModes =
        {
            EditorTools.RockBrushMode.Add, EditorTools.RockBrushMode.Sub, EditorTools.RockBrushMode.Smooth,
            EditorTools.RockBrushMode.Raise, EditorTools.RockBrushMode.Lower
        };

        private static readonly string[] NightSlotKeys = { "stars", "auroraLow", "auroraHigh", "meteors", "milkyWay", "nebula", "nebula2" };

        private static readonly (string value, string de, string en)[] BallModelChoices =
        {
            ("Basketball", "Basketball", "Basketball"), ("Item_Coconut", "Kokosnuss", "Coconut"),
            ("Snowball", "Schneeball", "Snowball"), ("Stone", "Stein", "Stone"),
            ("BingBong_Prop Variant", "Bing Bong", "Bing Bong"), ("CactusBall", "Kaktus", "Cactus"),
            ("prim:sphere", "Kugel + Material", "Sphere + material")
        };

        /// <summary>
        /// null and "" are separate choices, labelled "Matches the ball" and "Silent". Code reading
        /// the value has to tell null apart from empty.
        /// </summary>
        private static readonly (string, string, string)[] BallSoundChoices =
        {
            (null, "Passend zum Ball", "Matches the ball"), ("", "Still", "Silent"),
            ("game:SFXI Impact Basketball", "Basketball", "Basketball"), ("game:SFXI Impact Coconut 1", "Kokosnuss", "Coconut"),
            ("game:SFXI snow_impact", "Schnee", "Snow"), ("game:SFXI Impact Balloon 1", "Ballon", "Balloon"),
            ("game:SFXI Bonk 2", "Bonk", "Bonk")
        };

        /// <summary>
        /// Same null-versus-empty split as above: null is the basketball score sound and "" is
        /// silent.
        /// </summary>
        private static readonly (string, string, string)[] BallGoalSoundChoices =
        {
            (null, "Basketball-Treffer", "Basketball score"), ("", "Still", "Silent"),
            ("game:SFXI Airhorn", "Hupe", "Air horn"), ("game:SFXI Jingle", "Glöckchen", "Bells"),
            ("game:SFXI UI BadgePopup 3", "Abzeichen", "Badge")
        };

        private static readonly (string, string, string)[] BallKickoffSoundChoices =
        {
            (null, "Hupe", "Air horn"), ("", "Still", "Silent"), ("game:SFXI Jingle", "Glöckchen", "Bells"),
            ("game:SFXI Boarding Pass 1", "Gong", "Chime")
        };

        private static readonly (string mat, string de, string en)[] GoalPostChoices =
        {
            ("M_Wood", "Holz", "Wood"), ("M_Driftwood", "Treibholz", "Driftwood"), ("M_Deadwood", "Totholz", "Deadwood"),
            ("RedWood", "Rotholz", "Redwood"), ("", "Weiß", "White")
        };

        /// <summary>
        /// Values mix a "net:" prefixed form, a material name, and "" for no net.
        /// </summary>
        private static readonly (string mat, string de, string en)[] GoalNetChoices =
        {
            ("net:cord", "Schnurnetz", "Cord net"), ("M_BasketballNet", "Basketball-Netz", "Basketball net"),
            ("", "Ohne Netz", "No net")
        };

        /// <summary>
        /// Each choice holds two materials, a and b. The "No stripes" entry repeats M_Rock in both
        /// slots.
        /// </summary>
        private static readonly (string a, string b, string labelDe, string labelEn)[] PitchGrassChoices =
        {
            ("M_Rock", "M_HappyGrass", "Wiese", "Meadow"), ("M_Grass", "M_HappyGrass", "Dunkel", "Dark"),
            ("M_Rock", "M_Rock", "Ohne Streifen", "No stripes"),
            ("M_DesertSand", "M_DesertSand_Variant 1", "Sand", "Sand"),
            ("M_Rock_peak Snow", "M_Rock_ice", "Schnee", "Snow")
        };

        private static readonly string[] AxisLetters = { "X", "Y", "Z" };

        /// <summary>
        /// Built once from two spaces plus the result of Mut("–").
        /// </summary>
        private static readonly string OptUnsetSuffix = "  " + Mut("–");

        private static bool _showFogWalls;

        /// <summary>
        /// Nine marker types, listed in a fixed sequence.
        /// </summary>
        private static readonly ForgeTag.MarkerType[] WoMarkerOrder =
        {
            ForgeTag.MarkerType.BiomeStart, ForgeTag.MarkerType.BiomeEnd, ForgeTag.MarkerType.SpawnPoint,
            ForgeTag.MarkerType.Campfire, ForgeTag.MarkerType.Summit, ForgeTag.MarkerType.NadirStatue,
            ForgeTag.MarkerType.FogOrigin, ForgeTag.MarkerType.FogWall, ForgeTag.MarkerType.Weather
        };

        /// <summary>
        /// Yaw steps are symmetric around zero, and so are the tilt steps on the next line.
        /// </summary>
        private static readonly float[] WoYawSteps = { -90f, -15f, 15f, 90f };
        private static readonly float[] WoTiltSteps = { -5f, 5f };
        private static readonly string[] WoSpawnModes = { "order", "random", "together" };
        /// <summary>
        /// Parallel to WoTeamNamesEn: the same index names the same team, eight in each.
        /// </summary>
        private static readonly string[] WoTeamNamesDe = { "Rot", "Blau", "Grün", "Gelb", "Lila", "Orange", "Türkis", "Pink" };
        private static readonly string[] WoTeamNamesEn = { "Red", "Blue", "Green", "Yellow", "Purple", "Orange", "Teal", "Pink" };
        internal static readonly string[] TeamAssigns = { "host", "random", "randomOnStart" };
        internal static readonly string[] TeamWins = { "lastTeam", "koth", "helicopter", "first" };
        internal static readonly string[] TeamKothRules = { "exclusive", "majority" };
        /// <summary>
        /// Enumerable.Range(2, 7) yields 2 through 8. The largest count, 8, equals the number of
        /// team names.
        /// </summary>
        private static readonly int[] WoTeamCounts = Enumerable.Range(2, 7).ToArray();
        /// <summary>
        /// One shared empty list, which avoids allocating a new empty collection each time.
        /// </summary>
        private static readonly IReadOnlyList<int> WoNoSpawns = Array.Empty<int>();
        private static readonly string[] WoModes = { "coop", "teams", "ffa" };
        /// <summary>
        /// Computed once at type initialization, after every field above it in this file has been
        /// set.
        /// </summary>
        private static readonly string[] WoMarkerSectionIds = WoBuildMarkerSectionIds();
        /// <summary>
        /// Keyed by array reference, not by contents. Only the same array instance, such as
        /// WoYawSteps, finds its cached labels, while a new array with equal numbers adds a new
        /// entry.
        /// </summary>
        private static readonly Dictionary<float[], string[]> WoStepTexts = new();
    }
}
