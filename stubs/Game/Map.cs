// Stand-in for the game's map: MapHandler with its segments (one per biome slot, each a parent
// object, a campfire and walls), the biomes, base-camp scout statue (RespawnChest), the summit
// (PeakHandler) and the progress along the mountain. InitializeMap puts the segments in their start
// state; jumping between segments moves the current one. Plain values, no art.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

/// <summary>The segments of the island, bottom to top.</summary>
public enum Segment : byte { Beach, Tropics, Alpine, Caldera, TheKiln, Peak }

/// <summary>A biome of the island.</summary>
public class Biome : MonoBehaviour
{
    public enum BiomeType { Shore, Tropics, Alpine, Volcano, Peak, Colony, Mesa, Roots, Gloom }

    public BiomeType biomeType;
}

/// <summary>Picks one of several biome variants for a slot of the map.</summary>
public class BiomeSelector : MonoBehaviour
{
    [Serializable]
    public class BiomeOption
    {
        public Biome biomeParent;
    }

    public List<BiomeOption> Biomes = new List<BiomeOption>();

    public void Select() => Select(Biomes.Count > 0 && Biomes[0].biomeParent != null ? Biomes[UnityEngine.Random.Range(0, Biomes.Count)].biomeParent.biomeType : default);

    public void Select(Biome.BiomeType type)
    {
        foreach (var option in Biomes)
            if (option?.biomeParent != null)
                option.biomeParent.gameObject.SetActive(option.biomeParent.biomeType == type);
    }
}

/// <summary>The map: its segments, the current one, and the moves between them.</summary>
public class MapHandler : Singleton<MapHandler>
{
    [Serializable]
    public class MapSegment
    {
        public GameObject _segmentParent;
        public GameObject _segmentCampfire;
        public DayNightProfile _dayNightProfile;
        public bool isVariant;
        public GameObject wallNext;
        public GameObject wallPrevious;
        public Transform reconnectSpawnPos;
        public Biome.BiomeType _biome;
        public bool hasVariant;
        public int variantBiomeIndex = -1;

        public GameObject segmentParent => _segmentParent;
        public GameObject segmentCampfire { get => _segmentCampfire; set => _segmentCampfire = value; }
        public DayNightProfile dayNightProfile => _dayNightProfile;
        public Biome.BiomeType biome => _biome;
    }

    public MapSegment[] segments = Array.Empty<MapSegment>();
    public MapSegment[] variantSegments = Array.Empty<MapSegment>();
    public List<Biome.BiomeType> biomes = new List<Biome.BiomeType>();
    public Transform globalParent;
    public Transform respawnThePeak;
    public int currentSegment;
    public bool inNadir;
    public bool hasFinishedStartRoutine;
    public bool hasSpawnedInitialSpawners;
    public bool hasCalledInitialize;
    public bool baseCampRevived;
    public List<RespawnChest> respawnChests = new List<RespawnChest>();

    public static bool ExistsAndInitialized => Instance != null && Instance.hasFinishedStartRoutine;

    protected override void Awake()
    {
        base.Awake();
        if (globalParent == null) globalParent = transform;
    }

    private void Start()
    {
        if (Instance == this && !hasCalledInitialize) InitializeMap();
    }

    /// <summary>
    /// Brings the map into its start state: segments after the first and their campfires off, the
    /// beach wall on, the initial spawners filled; then the map counts as initialized.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitializeMap()
    {
        var handler = Instance;
        if (handler == null) return;
        handler.hasCalledInitialize = true;
        handler.DetectBiomes();
        for (int i = 1; i < handler.segments.Length; i++)
        {
            var segment = handler.segments[i];
            if (segment == null) continue;
            segment.segmentParent.SetActive(false);
            if (segment.segmentCampfire != null) segment.segmentCampfire.SetActive(false);
        }
        if (handler.segments.Length > 0 && handler.segments[0].wallNext != null)
            handler.segments[0].wallNext.SetActive(true);
        handler.respawnChests.Clear();
        handler.respawnChests.AddRange(FindObjectsByType<RespawnChest>(FindObjectsInactive.Include, FindObjectsSortMode.None));
        handler.SpawnInitialSpawners();
        handler.currentSegment = 0;
        handler.hasFinishedStartRoutine = true;
    }

    /// <summary>Fills the spawners of the starting segment once.</summary>
    private void SpawnInitialSpawners()
    {
        if (hasSpawnedInitialSpawners) return;
        hasSpawnedInitialSpawners = true;
        if (segments.Length == 0 || segments[0].segmentParent == null) return;
        if (PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode)
            foreach (var spawner in segments[0].segmentParent.GetComponentsInChildren<ISpawner>(true))
                if (!(spawner is Luggage)) spawner.TrySpawnItems();
        SpawnCampfireItems(segments[0].segmentCampfire, false);
    }

    /// <summary>Fills the spawners around a campfire (the master does it for everyone).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SpawnCampfireItems(GameObject campfire, bool onlyIfEmpty)
    {
        if (campfire == null || !(PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode)) return;
        foreach (var spawner in campfire.GetComponentsInChildren<ISpawner>(true)) spawner.TrySpawnItems();
    }

    /// <summary>Turns the summit segment on (for an ending reached another way).</summary>
    public void ForceEnablePeak()
    {
        int last = segments.Length - 1;
        if (last >= 0 && segments[last].segmentParent != null) segments[last].segmentParent.SetActive(true);
    }

    public void DetectBiomes()
    {
        biomes.Clear();
        foreach (var segment in segments)
            if (segment != null && !biomes.Contains(segment.biome)) biomes.Add(segment.biome);
    }

    public Segment GetCurrentSegment() => (Segment)currentSegment;

    public MapSegment CurrentSegmentData => currentSegment < segments.Length ? segments[currentSegment] : null;

    public static Campfire CurrentCampfire
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Instance != null ? Instance.CampfireOf(Instance.currentSegment) : null;
    }

    public static Campfire PreviousCampfire
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Instance != null ? Instance.CampfireOf(Instance.currentSegment - 1) : null;
    }

    public static RespawnChest CurrentScoutStatue
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Instance != null ? Instance.StatueOf(Instance.currentSegment) : null;
    }

    public static RespawnChest PreviousScoutStatue
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Instance != null ? Instance.StatueOf(Instance.currentSegment - 1) : null;
    }

    public static RespawnChest BaseCampScoutStatue
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Instance != null ? Instance.StatueOf(0) : null;
    }

    public static bool BaseCampHasRevived
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Instance != null && Instance.baseCampRevived;
    }

    public static bool PreviousSegmentIsStillBaseCamp
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Instance != null && Instance.currentSegment <= 1;
    }

    /// <summary>Where players spawn at the base camp of the current segment.</summary>
    public static Transform CurrentBaseCampSpawnPoint
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            var handler = Instance;
            if (handler == null) return null;
            var segment = handler.CurrentSegmentData;
            if (segment != null && segment.reconnectSpawnPos != null) return segment.reconnectSpawnPos;
            var point = SpawnPoint.GetSpawnPoint(0);
            return point != null ? point.transform : null;
        }
    }

    Campfire CampfireOf(int index)
    {
        if (index < 0 || index >= segments.Length || segments[index].segmentCampfire == null) return null;
        return segments[index].segmentCampfire.GetComponent<Campfire>();
    }

    RespawnChest StatueOf(int index)
    {
        foreach (var chest in respawnChests)
            if (chest != null && (int)chest.SegmentNumber == index) return chest;
        return null;
    }

    /// <summary>Moves the map to the next segment (after a campfire is lit).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoToSegment(Segment s)
    {
        int index = (int)s;
        if (index < 0 || index >= segments.Length) return;
        for (int i = 0; i < segments.Length; i++)
        {
            bool on = i == index || i == index - 1;
            if (segments[i].segmentParent != null) segments[i].segmentParent.SetActive(on);
            if (segments[i].segmentCampfire != null) segments[i].segmentCampfire.SetActive(i == index);
        }
        currentSegment = index;
        SpawnCampfireItems(segments[index].segmentCampfire, false);
    }

    /// <summary>Jumps the given seats (all when null) to a segment.</summary>
    public static void JumpToSegment(Segment segment) => JumpToSegmentLogic(segment, null, true, false);

    public static void JumpToSegmentLogic(Segment segment, HashSet<int> playersToTeleport, bool repairNets, bool forceJumpAnyway = false)
    {
        var handler = Instance;
        if (handler == null) return;
        if (!forceJumpAnyway && (int)segment == handler.currentSegment) return;
        handler.GoToSegment(segment);
        var spawn = CurrentBaseCampSpawnPoint;
        if (spawn == null) return;
        foreach (var character in Character.AllCharacters)
            if (character != null && (playersToTeleport == null || playersToTeleport.Contains(character.photonView.OwnerActorNr)))
                character.WarpPlayer(spawn.position, true);
    }

    /// <summary>Puts a spawning player's map on the segment of the room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SetSegmentOnSpawn(Segment segment)
    {
        if ((int)segment != currentSegment) GoToSegment(segment);
    }
}

/// <summary>A campfire that ends a segment: lighting it moves the map on.</summary>
public class Campfire : MonoBehaviourPun, IInteractibleConstant
{
    public enum FireState { Off, Lit, Spent }

    public Segment advanceToSegment;
    public FireState state;
    public float burnsFor = 180f;
    public float beenBurningFor;
    public bool nightTimeOnly;
    public Transform logRoot;

    public bool Lit => state == FireState.Lit;

    /// <summary>True when every living character is near the fire.</summary>
    public bool EveryoneInRange()
    {
        foreach (var c in Character.AllCharacters)
            if (c != null && !c.data.dead && Vector3.Distance(c.Center, transform.position) > 15f) return false;
        return true;
    }

    /// <summary>Lights the fire at once (for testing).</summary>
    public void DebugLight() => Light_Rpc(true);

    public bool holdOnFinish => false;

    public bool IsInteractible(Character interactor) => state == FireState.Off;
    public bool IsConstantlyInteractable(Character interactor) => IsInteractible(interactor);
    public float GetInteractTime(Character interactor) => 1f;
    public void Interact(Character interactor) { }
    public void CancelCast(Character interactor) { }
    public void ReleaseInteract(Character interactor) { }
    public void Interact_CastFinished(Character interactor) => photonView.RPC(nameof(Light_Rpc), RpcTarget.All, true);
    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => transform.position;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => "LIGHT";
    public string GetName() => "CAMPFIRE";

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Light_Rpc(bool updateSegment)
    {
        state = FireState.Lit;
        if (updateSegment && MapHandler.Instance != null) MapHandler.Instance.GoToSegment(advanceToSegment);
        if (PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode) Peak.Quicksave.SaveNow();
    }

    private void Update()
    {
        if (state != FireState.Lit) return;
        beenBurningFor += Time.deltaTime;
        if (beenBurningFor >= burnsFor) state = FireState.Spent;
    }
}

/// <summary>The scout statue at a base camp: revives the dead once.</summary>
public class RespawnChest : MonoBehaviourPun, IInteractibleConstant
{
    [SerializeField] private Segment segmentNumber;

    /// <summary>Raised when the statue revives someone.</summary>
    public event Action<Character> ReviveUsed;

    public Segment SegmentNumber
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => segmentNumber;
        set => segmentNumber = value;
    }

    public bool holdOnFinish => false;

    /// <summary>The statue of the base camp revives once; the others when they are the current or the previous camp's.</summary>
    public bool IsInteractible(Character interactor)
    {
        if (SegmentNumber == Segment.Beach) return !MapHandler.BaseCampHasRevived || !MapHandler.PreviousSegmentIsStillBaseCamp;
        return MapHandler.CurrentScoutStatue == this || MapHandler.PreviousScoutStatue == this;
    }

    public bool IsConstantlyInteractable(Character interactor) => IsInteractible(interactor);
    public float GetInteractTime(Character interactor) => 1f;
    public void Interact(Character interactor) { }
    public void CancelCast(Character interactor) { }
    public void ReleaseInteract(Character interactor) { }
    public void Interact_CastFinished(Character interactor) => RevivePlayers();
    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => transform.position;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => "REVIVE";
    public string GetName() => "SCOUT STATUE";

    void RevivePlayer(Character character)
    {
        character.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, transform.position + Vector3.up * 2f, true, (int)SegmentNumber);
        ReviveUsed?.Invoke(character);
    }

    public void RevivePlayers()
    {
        foreach (var character in Character.AllCharacters)
            if (character != null && character.data.dead)
                RevivePlayer(character);
        if (SegmentNumber == Segment.Beach && MapHandler.Instance != null) MapHandler.Instance.baseCampRevived = true;
    }
}

/// <summary>The summit: reaching it calls the helicopter and ends the run.</summary>
public class PeakHandler : Singleton<PeakHandler>
{
    public bool summonedHelicopter;
    public CustomizationRefs firstCutsceneScout;
    public CustomizationRefs[] cutsceneScoutRefs = Array.Empty<CustomizationRefs>();
    public CustomizationRefs[] finalCutsceneScoutRefs = Array.Empty<CustomizationRefs>();
    public bool isPlayingCinematic;
    public GameObject peakSequence;
    public bool endCutsceneStarted;

    public void SummonHelicopter() => summonedHelicopter = true;

    public void EndCutsceneFinal()
    {
        endCutsceneStarted = true;
        var c = Character.localCharacter;
        if (c != null && c.photonView != null) c.photonView.RPC(nameof(Character.RPCEndGame), RpcTarget.All);
    }
}

/// <summary>Progress markers along the mountain; reaching one shows its title.</summary>
public class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    [Serializable]
    public class ProgressPoint
    {
        public string title;
        public string localizedTitle;
        public Transform transform;
        public Segment segment;
        public Biome.BiomeType biome;
        public AudioClip clip;
        public bool Reached;
        public float height;
    }

    public ProgressPoint[] progressPoints = Array.Empty<ProgressPoint>();
    public int maxProgressPointReached = -1;

    protected override void Awake()
    {
        base.Awake();
        if (progressPoints.Length == 0)
        {
            var names = Enum.GetNames(typeof(Segment));
            progressPoints = new ProgressPoint[names.Length];
            for (int i = 0; i < names.Length; i++)
                progressPoints[i] = new ProgressPoint { title = names[i].ToUpperInvariant(), localizedTitle = names[i].ToUpperInvariant(), segment = (Segment)i, height = i * 100f };
        }
    }

    private void Update()
    {
        var character = Character.localCharacter;
        if (character == null) return;
        foreach (var point in progressPoints)
            if (!point.Reached && CheckReached(point))
                TriggerReached(point, Array.IndexOf(progressPoints, point) > maxProgressPointReached);
        if (IsAtPeak(character.Center) && progressPoints.Length > 0) CheckAreaAchievement(progressPoints[progressPoints.Length - 1]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckReached(ProgressPoint point)
    {
        var character = Character.localCharacter;
        if (character == null) return false;
        float y = point.transform != null ? point.transform.position.y : point.height;
        return character.Center.y >= y && (MapHandler.Instance == null || MapHandler.Instance.currentSegment >= (int)point.segment);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerReached(ProgressPoint progressPoint, bool isFurthestPoint = true)
    {
        progressPoint.Reached = true;
        int index = Array.IndexOf(progressPoints, progressPoint);
        if (isFurthestPoint && index > maxProgressPointReached) maxProgressPointReached = index;
        if (GUIManager.instance != null) GUIManager.instance.SetHeroTitle(progressPoint.localizedTitle, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAtPeak(Vector3 position)
    {
        var peak = PeakHandler.Instance;
        return peak != null && position.y >= peak.transform.position.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAtPeak() => Character.localCharacter != null && IsAtPeak(Character.localCharacter.Center);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckAreaAchievement(ProgressPoint point) { }
}

/// <summary>Where a character spawns; the index picks the point for a seat.</summary>
public class SpawnPoint : MonoBehaviour
{
    public static readonly List<SpawnPoint> allSpawnPoints = new List<SpawnPoint>();

    public int index;
    public bool startPassedOut;

    /// <summary>The spawn point of the local player.</summary>
    public static SpawnPoint LocalSpawnPoint => GetSpawnPoint(PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 1);

    private void OnEnable() { if (!allSpawnPoints.Contains(this)) allSpawnPoints.Add(this); }

    private void OnDisable() => allSpawnPoints.Remove(this);

    /// <summary>The spawn point for an actor number (wrapping over the points).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static SpawnPoint GetSpawnPoint(int actorNumber)
    {
        allSpawnPoints.RemoveAll(p => p == null);
        if (allSpawnPoints.Count == 0) return null;
        int wanted = Math.Max(0, actorNumber - 1) % allSpawnPoints.Count;
        foreach (var point in allSpawnPoints)
            if (point.index == wanted) return point;
        return allSpawnPoints[0];
    }
}

/// <summary>Builds the level at load: picks the biome variants.</summary>
public class LevelGeneration : MonoBehaviour
{
    public int seed;

    public void Generate()
    {
        foreach (var selector in GetComponentsInChildren<BiomeSelector>(true)) selector.Select();
    }
}
