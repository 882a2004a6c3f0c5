// Stand-in for the game's flow: the scenes (title, airport, island levels) and what each holds, the
// loading screen and its handler, GameHandler with its services and statuses. Scenes hold no art: each
// is a handful of objects with the game's components, laid out plainly.
using System;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;

/// <summary>
/// Boots the stand-in game: registers its scenes with the engine and loads the title scene. The host
/// calls <see cref="Boot"/> once after EngineHost.Init and then runs frames.
/// </summary>
public static class GameFlow
{
    public const string TitleScene = "Title";
    public const string AirportScene = "Airport";
    public const string IslandScene = "WilIsland";

    /// <summary>Number of the numbered level scenes (Level_0 …), the ones MapBaker lists.</summary>
    public const int LevelCount = 8;

    static bool _registered;

    /// <summary>Registers the scenes (once) and loads the title scene.</summary>
    public static void Boot()
    {
        RegisterScenes();
        SceneManager.LoadScene(TitleScene);
    }

    /// <summary>Registers Title, Airport, WilIsland and Level_0 … Level_{LevelCount-1}.</summary>
    public static void RegisterScenes()
    {
        if (_registered) return;
        _registered = true;
        if (!(PhotonNetwork.PrefabPool is GamePrefabPool)) PhotonNetwork.PrefabPool = new GamePrefabPool(PhotonNetwork.PrefabPool);
        GameItems.RegisterDefaults();
        EngineHost.RegisterScene(TitleScene, PopulateTitle);
        EngineHost.RegisterScene(AirportScene, PopulateAirport);
        EngineHost.RegisterScene(IslandScene, PopulateLevel);
        for (int i = 0; i < LevelCount; i++) EngineHost.RegisterScene("Level_" + i, PopulateLevel);
    }

    /// <summary>
    /// Solo start as the main menu does it: offline room, then the airport scene behind the loading
    /// screen.
    /// </summary>
    public static void StartSolo()
    {
        var menu = UnityEngine.Object.FindAnyObjectByType<MainMenu>();
        if (menu != null) menu.StartSoloSession();
        else MainMenu.StartOfflineAirport();
    }

    /// <summary>Flies from the airport: the first check-in kiosk's StartGame with the current ascent.</summary>
    public static bool FlyFromAirport()
    {
        var kiosk = UnityEngine.Object.FindAnyObjectByType<AirportCheckInKiosk>();
        if (kiosk == null) return false;
        kiosk.StartGame(Math.Max(0, Ascents.currentAscent));
        return true;
    }

    static GameObject[] _campPrefabs;

    /// <summary>The campfire and the scout statue of a camp, as inactive prefabs kept across scenes.</summary>
    static GameObject[] CampPrefabs()
    {
        if (_campPrefabs != null) return _campPrefabs;
        var root = new GameObject("CampPrefabs");
        root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(root);
        var fire = Make("Campfire", root.transform);
        fire.AddComponent<BoxCollider>();
        fire.AddComponent<PhotonView>();
        fire.AddComponent<Campfire>();
        var statue = Make("RespawnChest", root.transform);
        statue.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
        statue.AddComponent<PhotonView>();
        statue.AddComponent<RespawnChest>();
        return _campPrefabs = new[] { fire, statue };
    }

    // ---- scenes ----

    static GameObject Make(string name, Transform parent = null, Vector3 position = default)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = position;
        return go;
    }

    static int _sceneViewBase, _sceneViewNext;

    /// <summary>
    /// Gives an object a scene PhotonView: ids 1 + buildIndex * 90 + n, so that scenes loaded side by
    /// side (a level next to the island) never share one and all stay room objects (below MAX_VIEW_IDS).
    /// </summary>
    static PhotonView SceneView(GameObject go)
    {
        var view = go.AddComponent<PhotonView>();
        view.sceneViewId = _sceneViewBase + _sceneViewNext++;
        return view;
    }

    static void BeginScene(Scene scene)
    {
        _sceneViewBase = 1 + Math.Max(0, scene.buildIndex) * 90;
        _sceneViewNext = 0;
    }

    static void EnsurePersistent()
    {
        if (GameHandler.Instance != null) return;
        var go = new GameObject("GameHandler");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<GameHandler>();
        go.AddComponent<GameUtils>();
    }

    static void PopulateTitle(Scene scene)
    {
        EnsurePersistent();
        var root = Make("MainMenu");
        var menu = root.AddComponent<MainMenu>();
        var main = Make("MainPage", root.transform).AddComponent<MainMenuMainPage>();
        var join = Make("JoinRoomPage", root.transform).AddComponent<MainMenuJoinRoomPage>();
        menu.mainPage = main;
        menu.joinRoomPage = join;
        join.gameObject.SetActive(false);
        // The title's own camera, the scene's main one (Camera.main).
        var cam = Make("Main Camera");
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();
    }

    /// <summary>The objects every played scene has: GUI, camera, interaction, spawner.</summary>
    static CharacterSpawner PopulateCommon(Transform root, Vector3 spawn)
    {
        EnsurePersistent();
        var ground = Make("Ground", root, new Vector3(spawn.x, spawn.y - 1.5f, spawn.z));
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        ground.layer = LayerMask.NameToLayer("Terrain");
        Make("GUIManager", root).AddComponent<GUIManager>();
        Make("MainCamera", root).AddComponent<MainCameraMovement>();
        Make("Interaction", root).AddComponent<Interaction>();
        Make("PlayerConnectionLog", root).AddComponent<PlayerConnectionLog>();
        Make("UIPlayerNames", root).AddComponent<UIPlayerNames>();
        Make("StaminaBar", root).AddComponent<StaminaBar>();
        Make("AmbienceAudio", root).AddComponent<AmbienceAudio>();
        var dayNight = Make("DayNightManager", root).AddComponent<DayNightManager>();
        dayNight.sun = Make("Sun", dayNight.transform).AddComponent<Light>();
        dayNight.moon = Make("Moon", dayNight.transform).AddComponent<Light>();
        dayNight.sun.type = dayNight.moon.type = LightType.Directional;
        Make("GamefeelHandler", root).AddComponent<GamefeelHandler>();
        Make("SFX_Player", root).AddComponent<SFX_Player>();
        var point = Make("SpawnPoint", root, spawn).AddComponent<SpawnPoint>();
        point.index = 0;
        var spawner = Make("CharacterSpawner", root).AddComponent<CharacterSpawner>();
        SceneView(spawner.gameObject);
        return spawner;
    }

    static void PopulateAirport(Scene scene)
    {
        BeginScene(scene);
        var root = Make("Airport").transform;
        PopulateCommon(root, new Vector3(0f, 1f, 0f));
        var kiosk = Make("AirportCheckInKiosk", root, new Vector3(0f, 0f, 6f));
        kiosk.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 1f);
        SceneView(kiosk);
        kiosk.AddComponent<AirportCheckInKiosk>();
        Make("AirportInviteFriendsKiosk", root, new Vector3(4f, 0f, 6f));
        Make("AirportPhotoboothKiosk", root, new Vector3(-4f, 0f, 6f));
    }

    /// <summary>
    /// An island level: the map root with MapHandler and PropGrouper (which runs every generation step
    /// under it), one segment per biome (each a parent object with a campfire
    /// and the wall to the next), the scout statue at base camp, spawners, the summit, fog, light.
    /// MapHandler's Start runs InitializeMap; CharacterSpawner then puts the local character at the
    /// spawn point.
    /// </summary>
    static void PopulateLevel(Scene scene)
    {
        BeginScene(scene);
        var mapGo = Make("Map");
        var root = mapGo.transform;
        SceneView(mapGo);
        var map = mapGo.AddComponent<MapHandler>();
        mapGo.AddComponent<PropGrouper>();
        map.globalParent = Make("GlobalParent", root).transform;

        var kinds = (Segment[])Enum.GetValues(typeof(Segment));
        var segments = new List<MapHandler.MapSegment>();
        var biomes = new List<Biome.BiomeType>();
        // The segments sit in the level's four biome groups Map/Biome_1 … Biome_4 (the last holds the rest).
        var groups = new Transform[4];
        for (int b = 0; b < groups.Length; b++) groups[b] = Make("Biome_" + (b + 1), root).transform;
        for (int i = 0; i < kinds.Length; i++)
        {
            var kind = kinds[i];
            float z = i * 200f;
            var parent = Make(kind.ToString(), groups[Math.Min(i, groups.Length - 1)], new Vector3(0f, i * 100f, z));
            var segment = new MapHandler.MapSegment
            {
                _segmentParent = parent,
                _biome = (Biome.BiomeType)i,
                wallNext = Make("WallNext", parent.transform, new Vector3(0f, i * 100f, z + 150f)),
                wallPrevious = Make("WallPrevious", parent.transform, new Vector3(0f, i * 100f, z - 50f)),
                reconnectSpawnPos = Make("ReconnectSpawn", parent.transform, new Vector3(0f, i * 100f + 1f, z)).transform,
            };
            if (kind != Segment.Peak)
            {
                var fire = Make("Campfire", parent.transform, new Vector3(0f, i * 100f + 90f, z + 120f));
                fire.AddComponent<BoxCollider>();
                SceneView(fire);
                var campfire = fire.AddComponent<Campfire>();
                campfire.advanceToSegment = (Segment)(i + 1);
                segment.segmentCampfire = fire;
            }
            var spawnerGo = Make("ItemSpawner", parent.transform, new Vector3(2f, i * 100f + 1f, z + 5f));
            SceneView(spawnerGo);
            spawnerGo.AddComponent<SingleItemSpawner>().prefab = ItemDatabase.GetItem(i == 0 ? "Backpack" : "RopeSpool")?.gameObject;
            var bushGo = Make("BerryBush", parent.transform, new Vector3(-3f, i * 100f + 1f, z + 8f));
            SceneView(bushGo);
            var bush = bushGo.AddComponent<BerryBush>();
            var berry = ItemDatabase.GetItem("Marshmallow");
            if (berry != null) bush.possibleItems.Add(berry.gameObject);
            var luggageGo = Make("Luggage", parent.transform, new Vector3(4f, i * 100f, z + 10f));
            SceneView(luggageGo);
            luggageGo.AddComponent<BoxCollider>();
            luggageGo.AddComponent<Luggage>();
            var props = Make("PropSpawner", parent.transform, new Vector3(0f, i * 100f, z + 50f));
            props.AddComponent<PropSpawner>();
            segments.Add(segment);
            biomes.Add((Biome.BiomeType)i);
        }
        map.segments = segments.ToArray();
        map.biomes = biomes;
        // The camp pieces as prefabs, carried by a step on the beach that places none of them itself.
        var kit = Make("CampKit", segments[0].segmentParent.transform).AddComponent<PropSpawner>();
        kit.nrOfSpawns = 0;
        kit.props = CampPrefabs();

        var beach = segments[0].segmentParent.transform;
        var statue = Make("ScoutStatue", beach, new Vector3(3f, 0f, 3f));
        statue.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
        SceneView(statue);
        statue.AddComponent<RespawnChest>();

        var peak = Make("PeakHandler", root, new Vector3(0f, kinds.Length * 100f, kinds.Length * 200f));
        peak.AddComponent<PeakHandler>();
        var progress = Make("MountainProgressHandler", root);
        progress.AddComponent<MountainProgressHandler>();
        Make("OrbFogHandler", root).AddComponent<OrbFogHandler>();
        Make("FogCutoutHandler", root).AddComponent<FogCutoutHandler>();
        Make("LightVolume", root).AddComponent<LightVolume>();
        Make("WindChillZone", root).AddComponent<WindChillZone>();
        Make("LevelGeneration", root).AddComponent<LevelGeneration>();
        Make("GameOverHandler", root).AddComponent<GameOverHandler>();
        Make("RunManager", root).AddComponent<RunManager>();
        PopulateCommon(root, new Vector3(0f, 1f, -10f));
    }
}

// ---- loading screens ----

/// <summary>The loading screen shown while a scene loads (an object with a canvas and no art).</summary>
public class LoadingScreen : MonoBehaviour
{
    public enum LoadingScreenType { Basic, Plane }

    public LoadingScreenType type;
    public bool runningProcess;
    public Canvas canvas;
    public CanvasGroup group;

    private void Awake()
    {
        if (canvas == null) canvas = gameObject.AddComponent<Canvas>();
        if (group == null) group = gameObject.AddComponent<CanvasGroup>();
    }

    public IEnumerator LoadingRoutine(Action runAfter, IEnumerator[] processes)
    {
        runningProcess = true;
        foreach (var process in processes)
            if (process != null) yield return process;
        runningProcess = false;
        runAfter?.Invoke();
    }

    public void Close() => Destroy(gameObject);
}

/// <summary>The plane animation of the flight's loading screen: a progress bar that fills.</summary>
public class LoadingScreenAnimation : MonoBehaviour
{
    public float fillAmount;
    public Image barFill;
    public Vector2 barFillMinMax = new Vector2(0f, 1f);
    public RectTransform planeRotation;
    public Vector2 planeRotationMinMax = new Vector2(-10f, 10f);
    public string loadingString = "LOADING...";
    public int defaultLoadingStringLength = 7;
    public TextMeshProUGUI loadingText;
    public float speed = 0.25f;

    private void Awake()
    {
        if (barFill == null) barFill = new GameObject("BarFill").AddComponent<Image>();
        barFill.transform.SetParent(transform, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        fillAmount = Mathf.MoveTowards(fillAmount, LoadingScreenHandler.loading ? 0.9f : 1f, speed * Time.unscaledDeltaTime);
        if (barFill != null) barFill.fillAmount = fillAmount;
    }
}

/// <summary>
/// Runs loads behind a loading screen: shows it, runs the processes (scene loads), waits for the local
/// character to spawn, hides it.
/// </summary>
public class LoadingScreenHandler : RetrievableResourceSingleton<LoadingScreenHandler>
{
    public static bool loading;

    public LoadingScreen _lastActiveLoadingScreen;

    public void Load(LoadingScreen.LoadingScreenType type, Action runAfter, params IEnumerator[] processes)
    {
        StartCoroutine(LoadRoutine(type, runAfter, processes));
    }

    private IEnumerator LoadRoutine(LoadingScreen.LoadingScreenType type, Action runAfter, IEnumerator[] processes)
    {
        loading = true;
        var go = new GameObject("LoadingScreen_" + type);
        DontDestroyOnLoad(go);
        var screen = go.AddComponent<LoadingScreen>();
        screen.type = type;
        if (type == LoadingScreen.LoadingScreenType.Plane) go.AddComponent<LoadingScreenAnimation>();
        _lastActiveLoadingScreen = screen;
        yield return screen.LoadingRoutine(runAfter, processes);
        yield return WaitForCharacterSpawn();
        loading = false;
        if (screen != null) screen.Close();
    }

    /// <summary>Waits until the local character stands (or the scene has no character spawner).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private IEnumerator WaitForCharacterSpawn()
    {
        float until = Time.realtimeSinceStartup + 120f;
        while (Character.localCharacter == null && FindAnyObjectByType<CharacterSpawner>() != null
               && Time.realtimeSinceStartup < until)
            yield return null;
    }

    /// <summary>Loads a scene (single) and waits until it is there.</summary>
    public IEnumerator LoadSceneProcess(string sceneName, bool networked, bool yieldForCharacterSpawn = false, float extraYieldTimeOnEnd = 0f)
    {
        if (networked && PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom)
            PhotonNetwork.LoadLevel(sceneName);
        else if (!networked || !PhotonNetwork.InRoom)
            SceneManager.LoadScene(sceneName);
        while (SceneManager.GetActiveScene().name != sceneName) yield return null;
        if (extraYieldTimeOnEnd > 0f) yield return new WaitForSecondsRealtime(extraYieldTimeOnEnd);
    }

    public static void KillCurrentLoadingScreen()
    {
        var handler = GetInstanceWithoutCreating();
        if (handler == null) return;
        handler.StopAllCoroutines();
        if (handler._lastActiveLoadingScreen != null) handler._lastActiveLoadingScreen.Close();
        handler._lastActiveLoadingScreen = null;
        loading = false;
    }
}

// ---- GameHandler, services, statuses ----

/// <summary>A service that GameHandler holds (one per type).</summary>
public abstract class GameService
{
    public virtual void Update() { }
}

/// <summary>A status flag that GameHandler holds (one per type).</summary>
public abstract class GameStatus { }

public class SceneSwitchingStatus : GameStatus { }

public class IsDisconnectingForRegionSwap : GameStatus { }

/// <summary>The game's persistent root: services, statuses, settings.</summary>
public class GameHandler : MonoBehaviour
{
    static GameHandler _instance;
    static readonly Dictionary<Type, GameService> Services = new Dictionary<Type, GameService>();
    static readonly Dictionary<Type, GameStatus> Statuses = new Dictionary<Type, GameStatus>();

    public static GameHandler Instance => _instance;

    public SettingsHandler SettingsHandler = new SettingsHandler();

    public static bool IsOnIsland
    {
        get
        {
            string scene = SceneManager.GetActiveScene().name;
            return scene == GameFlow.IslandScene || scene.StartsWith("Level_", StringComparison.Ordinal);
        }
    }

    /// <summary>True once a character has left the beach segment.</summary>
    public static bool PlayersHaveLeftShore
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => MapHandler.Instance != null && MapHandler.Instance.currentSegment > 0;
    }

    private void Awake()
    {
        if (_instance != null && _instance != this) { Destroy(gameObject); return; }
        _instance = this;
    }

    private void Update()
    {
        foreach (var service in Services.Values) service.Update();
    }

    public static T GetService<T>() where T : GameService, new()
    {
        if (!Services.TryGetValue(typeof(T), out var service)) Services[typeof(T)] = service = new T();
        return (T)service;
    }

    public static bool TryGetStatus<T>(out T status) where T : GameStatus
    {
        bool found = Statuses.TryGetValue(typeof(T), out var s);
        status = found ? (T)s : null;
        return found;
    }

    public static void AddStatus<T>(T status) where T : GameStatus => Statuses[typeof(T)] = status;

    public static void ClearStatus<T>() where T : GameStatus => Statuses.Remove(typeof(T));

    /// <summary>
    /// Joins a room by its code in a region, as an invite does: drops offline play, a room or a
    /// connection to another region, connects to the region and, once on its master server, joins.
    /// A room that does not exist fails through OnJoinRoomFailed; a failed connection through
    /// OnDisconnected.
    /// </summary>
    public IEnumerator JoinRoomViaInvite(string region, string code)
    {
        GetService<ConnectionService>().StateMachine.SwitchState<JoinSpecificRoomState>(false).RoomName = code;
        bool otherRegion = !string.IsNullOrEmpty(region) && PhotonNetwork.IsConnected && !PhotonNetwork.OfflineMode
                           && !string.Equals((PhotonNetwork.CloudRegion ?? "").TrimEnd('/', '*'), region, StringComparison.OrdinalIgnoreCase);
        if (PhotonNetwork.OfflineMode || PhotonNetwork.InRoom || otherRegion) PhotonNetwork.Disconnect();
        while (PhotonNetwork.NetworkClientState == Photon.Realtime.ClientState.Disconnecting) yield return null;
        if (!PhotonNetwork.IsConnected)
        {
            var settings = PhotonNetwork.PhotonServerSettings.AppSettings.CopyTo(new Photon.Realtime.AppSettings());
            if (!string.IsNullOrEmpty(region)) settings.FixedRegion = region;
            Peak.Network.NetworkingUtilities.ConnectToNetwork(settings);
        }
        while (PhotonNetwork.NetworkClientState != Photon.Realtime.ClientState.ConnectedToMasterServer
               && PhotonNetwork.NetworkClientState != Photon.Realtime.ClientState.JoinedLobby)
        {
            if (!PhotonNetwork.IsConnected) yield break;
            yield return null;
        }
        PhotonNetwork.JoinRoom(code);
    }
}

/// <summary>The game's settings: typed settings made on first use.</summary>
public class SettingsHandler
{
    public static AudioMixer OriginalMixer;

    readonly Dictionary<Type, object> _settings = new Dictionary<Type, object>();

    public T GetSetting<T>() where T : new()
    {
        if (!_settings.TryGetValue(typeof(T), out var s)) _settings[typeof(T)] = s = new T();
        return (T)s;
    }
}

public class CrossPlatformSetting
{
    public bool Value = true;
}

public class LobbyTypeSetting
{
    public enum LobbyType { FriendsOnly, InviteOnly, Public }

    public LobbyType Value = LobbyType.FriendsOnly;
}

/// <summary>Connection states of the game's network state machine.</summary>
public abstract class ConnectionState
{
    public virtual void Enter() { }
}

public class DefaultConnectionState : ConnectionState { }

/// <summary>Leaving the game: disconnects and goes back to the title scene.</summary>
public class DisconnectingState : ConnectionState
{
    public override void Enter()
    {
        if (PhotonNetwork.IsConnected || PhotonNetwork.OfflineMode) PhotonNetwork.Disconnect();
        SceneManager.LoadScene(GameFlow.TitleScene);
    }
}

public class JoinSpecificRoomState : ConnectionState
{
    public string RoomName;
}

public class HostState : ConnectionState { }

public class KickedState : ConnectionState
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void Enter() => DisplayModal();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void DisplayModal()
    {
        Zorro.UI.Modal.Modal.OpenModal(new Zorro.UI.Modal.DefaultHeaderModalOption("KICKED", "Getting booted!!"),
            new Zorro.UI.Modal.ModalButtonsOption(new[] { new Zorro.UI.Modal.ModalButtonsOption.Option("OK", () => { }) }), null);
    }
}

public class ConnectionStateMachine
{
    public ConnectionState CurrentState = new DefaultConnectionState();

    public T SwitchState<T>(bool force = false) where T : ConnectionState, new()
    {
        var state = new T();
        CurrentState = state;
        state.Enter();
        return state;
    }
}

public class ConnectionService : GameService
{
    public ConnectionStateMachine StateMachine = new ConnectionStateMachine();
}

/// <summary>Which level the next flight goes to.</summary>
public class NextLevelService : GameService
{
    public static int debugLevelIndexOffset;

    public int NextLevelIndex = -1;

    public int NextLevelIndexOrFallback => NextLevelIndex >= 0 ? NextLevelIndex : 0;
}

/// <summary>
/// The level bundles: one per level index (wrapping round the level list). Loading is immediate here
/// (the scenes are registered); the service remembers which are loaded until they are unloaded.
/// </summary>
public class MapBundleService : GameService
{
    readonly Dictionary<int, LoadedMapBundle> _loaded = new Dictionary<int, LoadedMapBundle>();

    /// <summary>Loads the bundle of a level (the nearest existing index); unloadOthers drops the rest.</summary>
    public LoadedMapBundle LoadBundlesNearestIndex(int index, bool unloadOthers)
    {
        int n = GameFlow.LevelCount;
        int nearest = ((index % n) + n) % n;
        if (unloadOthers)
            foreach (var other in new List<LoadedMapBundle>(_loaded.Values))
                if (other.index != nearest) other.UnLoad();
        if (!_loaded.TryGetValue(nearest, out var bundle)) _loaded[nearest] = bundle = new LoadedMapBundle(this, nearest);
        return bundle;
    }

    public bool IsLoading(int index) => false;

    internal void Forget(LoadedMapBundle bundle)
    {
        if (_loaded.TryGetValue(bundle.index, out var b) && b == bundle) _loaded.Remove(bundle.index);
    }
}

/// <summary>A loaded level bundle; UnLoad gives it up (done at once here).</summary>
public class LoadedMapBundle
{
    readonly MapBundleService _service;

    public readonly int index;
    public bool isLoaded = true;

    public LoadedMapBundle(MapBundleService service, int index) { _service = service; this.index = index; }

    public System.Threading.Tasks.Task UnLoad()
    {
        isLoaded = false;
        _service.Forget(this);
        return System.Threading.Tasks.Task.CompletedTask;
    }
}

public class PersistentPlayerDataService : GameService
{
    readonly Dictionary<int, PersistentPlayerData> _data = new Dictionary<int, PersistentPlayerData>();

    public PersistentPlayerData GetPlayerData(Photon.Realtime.Player player) => GetPlayerData(player.ActorNumber);

    public PersistentPlayerData GetPlayerData(int actorNumber)
    {
        if (!_data.TryGetValue(actorNumber, out var d)) _data[actorNumber] = d = new PersistentPlayerData();
        return d;
    }

    public void SetPlayerData(Photon.Realtime.Player player, PersistentPlayerData data) => _data[player.ActorNumber] = data;
}

public class PersistentPlayerData
{
    public CharacterCustomizationData customizationData = new CharacterCustomizationData();
}

/// <summary>The levels: one scene and one day's biomes each, and the scene a flight goes to.</summary>
public class MapBaker : SingletonAsset<MapBaker>
{
    /// <summary>The biomes chosen for one day's level.</summary>
    [Serializable]
    public class BiomeResult
    {
        public List<Biome.BiomeType> biomeTypes = new List<Biome.BiomeType>();
        public List<string> variantNames = new List<string>();
    }

    public string[] ScenePaths;
    public List<BiomeResult> selectedBiomes = new List<BiomeResult>();

    public MapBaker()
    {
        ScenePaths = new string[GameFlow.LevelCount];
        for (int i = 0; i < ScenePaths.Length; i++)
        {
            ScenePaths[i] = "Assets/Scenes/Level_" + i + ".unity";
            var day = new BiomeResult();
            day.biomeTypes.AddRange(new[] { Biome.BiomeType.Shore, i % 2 == 0 ? Biome.BiomeType.Tropics : Biome.BiomeType.Roots,
                i % 3 == 0 ? Biome.BiomeType.Mesa : Biome.BiomeType.Alpine, Biome.BiomeType.Volcano, Biome.BiomeType.Peak });
            selectedBiomes.Add(day);
        }
    }

    /// <summary>
    /// The scene a flight to level index goes to: the island, which every level is played in (the
    /// level's own Level_N scene comes with its bundle, see MapBundleService).
    /// </summary>
    public string GetLevel(int index) => GameFlow.IslandScene;
}

/// <summary>The ascent (difficulty) chosen at the kiosk and its rules.</summary>
public static class Ascents
{
    public static int currentAscent;

    public static bool fogEnabled => true;
}

/// <summary>Ends a run: back to the airport.</summary>
public class GameOverHandler : Singleton<GameOverHandler>
{
    public void LoadAirport()
    {
        RetrievableResourceSingleton<LoadingScreenHandler>.Instance.Load(LoadingScreen.LoadingScreenType.Basic, null,
            RetrievableResourceSingleton<LoadingScreenHandler>.Instance.LoadSceneProcess(GameFlow.AirportScene, true));
    }
}
