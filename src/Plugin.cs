using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LorviNex
{
    /// <summary>
    /// Start of the plug-in: binds the general settings, applies the plain game patches and starts
    /// every part that nothing else creates, binds or calls.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The Guid is also the Harmony id below. Changing it changes the id that every patch of
        /// this plug-in is applied under.
        /// </summary>
        internal const string Guid = "com.dormelor.peakworkshop";
        internal const string Name = "Peak Workshop";
        internal const string Version = "0.5.1";

        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Verbose;
        internal static ConfigEntry<string> MapFile;
        internal static ConfigEntry<bool> RandomSeed;
        internal static ConfigEntry<int> Seed;
        internal static ConfigEntry<string> ExportDirectory;
        internal static ConfigEntry<bool> AutoExport;
        internal static ConfigEntry<bool> AutoHeightfield;
        internal static ConfigEntry<bool> BuildProbe;
        internal static ConfigEntry<float> ProbeSpikeAspect;
        internal static ConfigEntry<float> ProbeAreaMinX;
        internal static ConfigEntry<float> ProbeAreaMaxX;
        internal static ConfigEntry<float> ProbeAreaMinZ;
        internal static ConfigEntry<float> ProbeAreaMaxZ;
        internal static ConfigEntry<float> ProbeAreaStep;
        internal static ConfigEntry<bool> BridgeEnabled;
        internal static ConfigEntry<int> BridgePort;

        private Harmony _harmony;

        /// <summary>Logs only with [General] Verbose on.</summary>
        internal static void Trace(string message)
        {
            // Trace can run before Awake has bound the settings or set the log, so both may still
            // be null; in that case it logs nothing.
            if (Verbose != null && Verbose.Value) Log?.LogInfo(message);
        }

        private void Awake()
        {
            // Instance and Log are set first so every later step can already log.
            Instance = this;
            Log = Logger;
            BindSettings(Config);
            Loc.Bind(Config);
            DataPaths.MigrateOnce();
            Log.LogInfo($"[Forge] {Name} {Version} startet (Awake).");
            // First, so that a click into the console window cannot freeze the rest of the start.
            Net.ConsoleQuickEdit.Apply(Config);
            // The log file and watchdog come before anything logs through NetDiag.
            Net.NetDiag.Install(Config, gameObject);
            // This one Harmony instance goes to both ApplyPlainPatches and NetBoot, so every patch
            // of the plug-in shares the Guid as its id.
            _harmony = new Harmony(Guid);
            ApplyPlainPatches(_harmony);
            Online.OnlineConfig.Bind(Config);
            // OnlineConfig is bound on the line before because Unity runs a new component's Awake
            // inside AddComponent.
            gameObject.AddComponent<Online.OnlineRunner>();
            Launch.LaunchPlan.Bind(Config);
            Editor.UiPrefs.Bind(Config);
            Airport.MenuSignPrefs.Bind(Config);
            Expedition.StageStreamer.Bind(Config);
            // Boot methods first, then the [PmfPatch] areas.
            Net.NetBoot.Install(_harmony, gameObject, Config);
            Net.RoomGuard.Install(Config);
            Npc.NpcManager.Ensure();
            Airport.AssetPreload.Install();
            // These components all sit on the plug-in's own GameObject and share its lifetime.
            gameObject.AddComponent<Bridge.EditorBridge>();
            gameObject.AddComponent<Bridge.Screenshotter>();
            gameObject.AddComponent<Bridge.DebugMouse>();
            gameObject.AddComponent<Editor.EditorMode>();
            gameObject.AddComponent<Airport.WorkshopPanel>();
            gameObject.AddComponent<Airport.AirportLayout>();
            gameObject.AddComponent<Launch.LaunchPanel>();
            gameObject.AddComponent<Export.ExportHotkeys>();
            gameObject.AddComponent<Build.WorldUi>();
            gameObject.AddComponent<Generation.EndingWatcher>();
            gameObject.AddComponent<Generation.SegmentChainWatcher>();
            gameObject.AddComponent<Generation.SpawnPlacer>();
            gameObject.AddComponent<Generation.StartSegmentJumper>();
            gameObject.AddComponent<Generation.StartTitle>();
        }

        /// <summary>
        /// Section and key name each setting in the config file. Renaming one makes BepInEx create
        /// a fresh entry with its default, and the user's old value goes unused.
        /// </summary>
        private static void BindSettings(ConfigFile cfg)
        {
            // Each description holds the German and the English text side by side.
            Enabled = cfg.Bind("General", "Enabled", true,
                "Mod an/aus: aus = das Spiel läuft wie ohne Mod / master switch: off = the game runs as without the mod.");
            Verbose = cfg.Bind("General", "Verbose", false,
                "Ausführliches Log zur Fehlersuche / verbose log for troubleshooting.");
            MapFile = cfg.Bind("Map", "File", "",
                "Kartenordner oder map.json, der statt des Kartenordners des Mods gilt; leer = maps im Datenordner / map folder or map.json to use instead of the mod's maps folder; empty = maps in the data folder.");
            RandomSeed = cfg.Bind("Map", "RandomSeed", false,
                "Bei jedem Flug einen neuen Seed würfeln statt den der Karte / roll a new seed on every flight instead of the map's.");
            Seed = cfg.Bind("Map", "Seed", 0,
                "Seed, wenn die Karte keinen hat / seed when the map has none.");
            ExportDirectory = cfg.Bind("Export", "Directory", "",
                "Zielordner der Exporte; leer = exports im Datenordner / folder for exports; empty = exports in the data folder.");
            AutoExport = cfg.Bind("Export", "AutoExport", true,
                "Nach dem Aufbau eines Edit-Flugs die Spielwelt exportieren / export the world after building an edit flight.");
            AutoHeightfield = cfg.Bind("Export", "AutoHeightfield", false,
                "Nach dem Aufbau eines Edit-Flugs auch das Höhenfeld exportieren / also export the heightfield after building an edit flight.");
            BuildProbe = cfg.Bind("Probe", "BuildProbe", false,
                "Nach dem Aufbau Mess-Geometrie bauen / build probe geometry after the map is built.");
            ProbeSpikeAspect = cfg.Bind("Probe", "SpikeAspect", 4f,
                "Dünne Objekte überspringen, die mindestens so viel mal höher als breit sind; 0 = aus / skip thin objects at least this many times taller than wide; 0 = off.");
            // The four edges give the heightfield area in metres. The defaults make a 1000 m
            // square, which is 100 steps a side at the default 10 m step.
            ProbeAreaMinX = cfg.Bind("Probe", "AreaMinX", -500f, "Höhenfeld: Westrand / heightfield: west edge (m).");
            ProbeAreaMaxX = cfg.Bind("Probe", "AreaMaxX", 500f, "Höhenfeld: Ostrand / heightfield: east edge (m).");
            ProbeAreaMinZ = cfg.Bind("Probe", "AreaMinZ", -500f, "Höhenfeld: Südrand / heightfield: south edge (m).");
            ProbeAreaMaxZ = cfg.Bind("Probe", "AreaMaxZ", 500f, "Höhenfeld: Nordrand / heightfield: north edge (m).");
            ProbeAreaStep = cfg.Bind("Probe", "AreaStep", 10f, "Höhenfeld: Rasterweite, mindestens 1 / heightfield: grid step, at least 1 (m).");
            BridgeEnabled = cfg.Bind("Bridge", "Enabled", false,
                "JSON-Brücke auf 127.0.0.1 für Werkzeuge / JSON bridge on 127.0.0.1 for tools.");
            BridgePort = cfg.Bind("Bridge", "Port", 7377,
                "Port der Brücke / port of the bridge.");
        }

        /// <summary>
        /// Applies the [HarmonyPatch] classes that nothing else applies: NetBoot applies the
        /// [PmfPatch] classes, ScatterCache applies ScatterCapturePatch's own hooks.
        /// </summary>
        private static void ApplyPlainPatches(Harmony harmony)
        {
            // Counts only classes whose patching changed at least one method.
            int applied = 0;
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // IsDefined with false looks only at this type's own attributes. The name test
                // skips every class nested in a type called ScatterCapturePatch, whatever its
                // namespace.
                if (!type.IsDefined(typeof(HarmonyPatch), false) || type.IsDefined(typeof(Net.PmfPatchAttribute), false)
                    || type.DeclaringType?.Name == "ScatterCapturePatch") continue;
                // Each class is patched on its own, so one failing target costs only that class.
                // The inner exception, when present, carries the underlying message.
                try
                {
                    // Patch() may return null; the null-conditional Count then compares as false
                    // and the class is not counted.
                    if (harmony.CreateClassProcessor(type).Patch()?.Count > 0) applied++;
                }
                catch (Exception e) { Log.LogWarning($"[Forge] Patch {type.Name} nicht gesetzt: {(e.InnerException ?? e).Message}"); }
            }
            Log.LogInfo($"[Forge] {applied} Spiel-Patch(es) gesetzt.");
        }
    }
}
