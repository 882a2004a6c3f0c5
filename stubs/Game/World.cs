// Stand-in for more of the game's world objects and level building pieces: spawn conditions of
// scattered props, the level generation steps and prop grouping, sound effect assets, luggage and
// other item containers, climbing surfaces and aids, weather and special zones, the void biome and
// the summit's pieces (namespace Peak). Plain value holders that do the obvious small thing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>A condition a scattered prop checks at its spot before it stays.</summary>
public abstract class CustomSpawnCondition : MonoBehaviourPun
{
    public abstract bool CheckCondition(PropSpawner.SpawnData data);
}

public class RadiusCheck : CustomSpawnCondition
{
    public float radius = 1f;

    public override bool CheckCondition(PropSpawner.SpawnData data) => true;
}

public class MultipleGroundPoints : CustomSpawnCondition
{
    public Transform[] points = Array.Empty<Transform>();
    public float distance = 1f;

    public override bool CheckCondition(PropSpawner.SpawnData data) => true;
}

public class IcicleCheck : CustomSpawnCondition
{
    public float distance = 2f;

    public override bool CheckCondition(PropSpawner.SpawnData data) => true;
}

public class SpawnConnectingBridge : CustomSpawnCondition
{
    public float maxDistance = 20f;

    public override bool CheckCondition(PropSpawner.SpawnData data) => true;
}

/// <summary>Something a prop does after it was spawned.</summary>
public abstract class PostSpawnBehavior : MonoBehaviour
{
    public bool mute;

    public abstract void RunBehavior(IEnumerable<GameObject> spawned);
}

/// <summary>One step of building a level (a scatter, a placement); Go runs it.</summary>
public class LevelGenStep : MonoBehaviour
{
    public virtual void Go() { }

    public virtual void Clear() { }
}

/// <summary>A configuration step run before the level is built.</summary>
public interface IGenConfigStep
{
    void RunStep();
}

/// <summary>Groups the props of a map root and runs their generation.</summary>
public class PropGrouper : MonoBehaviour
{
    public void ClearAll()
    {
        foreach (var step in GetComponentsInChildren<LevelGenStep>(true)) step.Clear();
    }

    public void RunAll()
    {
        foreach (var step in GetComponentsInChildren<LevelGenStep>(true)) step.Go();
    }

    /// <summary>Runs every generation step under this root at once.</summary>
    public void RunImmediatelySimple() => RunAll();
}

// ---- sounds ----

/// <summary>How a sound effect plays.</summary>
[Serializable]
public class SFX_Settings
{
    public float volume = 1f;
    public float volume_Variation;
    public float pitch = 1f;
    public float pitch_Variation;
    public float dopplerLevel = 1f;
    public float range = 40f;
    public float cooldown;
    public float spatialBlend = 1f;
}

/// <summary>A sound effect asset: clips and settings.</summary>
public class SFX_Instance : ScriptableObject
{
    public AudioClip[] clips = Array.Empty<AudioClip>();
    public SFX_Settings settings = new SFX_Settings();
    public float lastTimePlayed;

    public AudioClip GetClip() => clips.Length == 0 ? null : clips[UnityEngine.Random.Range(0, clips.Length)];

    public void Play(Vector3 pos = default) => lastTimePlayed = Time.time;
}

// ---- items and containers ----

/// <summary>A suitcase on the ground: opening it spawns items.</summary>
public class Luggage : Spawner, IInteractibleConstant
{
    public string displayName = "LUGGAGE";
    public bool opened;

    public bool IsOpen => opened;

    /// <summary>Opens without telling anyone (and without the sound).</summary>
    public void OpenImmediatelyNoNotify() => OpenLuggageRPC(true);

    public bool holdOnFinish => false;
    public bool IsInteractible(Character interactor) => !opened;
    public bool IsConstantlyInteractable(Character interactor) => !opened;
    public float GetInteractTime(Character interactor) => 1f;
    public void Interact(Character interactor) { }
    public void Interact_CastFinished(Character interactor) => photonView.RPC(nameof(OpenLuggageRPC), RpcTarget.All, true);
    public void CancelCast(Character interactor) { }
    public void ReleaseInteract(Character interactor) { }
    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => transform.position;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => "OPEN";
    public string GetName() => displayName;

    [PunRPC]
    public void OpenLuggageRPC(bool spawnItems)
    {
        opened = true;
        if (spawnItems) TrySpawnItems();
    }
}

/// <summary>A bush whose berries are items.</summary>
public class BerryBush : Spawner
{
    public SpawnPool spawnPool = SpawnPool.Structure;
}

/// <summary>The pools items are spawned from.</summary>
public enum SpawnPool
{
    None, Structure, Luggage, BerryBush, BerryVine, JungleBush, AncientLuggage, CampfireLuggage, RespawnCoffin, MushroomCluster,
}

/// <summary>A shelf mushroom on a wall: something to stand on.</summary>
public class ShelfShroom : MonoBehaviourPun
{
    public GameObject instantiateOnBreak;
    public float lifetime = 30f;
}

/// <summary>A cloud fungus: a platform in the air for a while.</summary>
public class CloudFungus : MonoBehaviourPun
{
    public float lifetime = 10f;
}

/// <summary>A placeholder for an item in a prop (shows the item, is not one).</summary>
public class FakeItem : MonoBehaviourPun, IInteractible
{
    public int index;
    public Item realItemPrefab;
    public string itemName = "";
    public bool pickedUp;

    public bool IsInteractible(Character interactor) => !pickedUp && realItemPrefab != null;

    /// <summary>Taking it gives the real item to the taker.</summary>
    public void Interact(Character interactor)
    {
        if (!IsInteractible(interactor) || interactor == null || interactor.player == null) return;
        if (interactor.player.AddItem(realItemPrefab.itemID, null, out _)) { pickedUp = true; gameObject.SetActive(false); }
    }

    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => transform.position;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => "TAKE";
    public string GetName() => realItemPrefab != null ? realItemPrefab.GetItemName() : itemName;
}

/// <summary>Keeps the fake items (shrine offerings) of a level by index.</summary>
public class FakeItemManager : MonoBehaviour
{
    public static FakeItemManager Instance;

    public readonly Dictionary<int, FakeItem> fakeItems = new Dictionary<int, FakeItem>();

    private void Awake()
    {
        Instance = this;
        RefreshList();
    }

    private void OnDestroy() { if (Instance == this) Instance = null; }

    public void RefreshList()
    {
        fakeItems.Clear();
        foreach (var f in FindObjectsByType<FakeItem>(FindObjectsInactive.Include, FindObjectsSortMode.None)) fakeItems[f.index] = f;
    }

    public bool TryGetFakeItem(int index, out FakeItem item) => fakeItems.TryGetValue(index, out item);
}

/// <summary>Gives the rocks under some parents another material.</summary>
public class RockMaterialSwapper : MonoBehaviour
{
    public Material mat;
    public Transform[] parents = Array.Empty<Transform>();
}

/// <summary>How an item looks when used (the animation name).</summary>
public class ItemUseFeedback : MonoBehaviour
{
    public string useAnimation = "Eat";
    public SFX_Instance[] sfxUsed = Array.Empty<SFX_Instance>();
}

/// <summary>The hand model of a held item.</summary>
public class HandVisual : MonoBehaviour { }

/// <summary>A balloon item.</summary>
public class Balloon : ItemActionBase
{
    public int colorIndex;
}

/// <summary>The glider item.</summary>
public class Glider : ItemActionBase
{
    public float extraDrag = 0.9f;
    public float extraYDrag = 0.9f;
    public GameObject sfxLoop;
    public float extraXZDrag = 0.98f;
    public float soarForwardForce = 5f;
}

/// <summary>The parasol item.</summary>
public class Parasol : ItemActionBase
{
    public bool isOpen;
    public float extraYDrag = 0.9f;
    public float extraXZDrag = 0.95f;
    public float drag = 2f;
    public float xzDrag = 0.5f;
}

/// <summary>A parachute opened in the air.</summary>
public class Parachute : MonoBehaviourPun
{
    public bool isOpen;
}

/// <summary>A rope spool: an item that lays a rope where it is used.</summary>
public class RopeSpool : ItemActionBase
{
    public bool isAntiRope;
    public float ropeLength = 20f;
    public int segments = 20;
}

/// <summary>The hook that pulls a friend up to the user.</summary>
public class RescueHook : ItemActionBase
{
    public float maxWallHookTime = 1.5f;
    public float range = 30f;
    public float pullForce = 20f;
}

/// <summary>The projectile of a rope cannon that anchors the rope where it lands.</summary>
public class RopeAnchorProjectile : MonoBehaviourPun
{
    public float travelTime = 0.5f;
}

/// <summary>The rocket backpack.</summary>
public class Rocketpack : Item
{
    public float fuse = 3f;
}

/// <summary>A climbing spike stuck in a wall (a handle to hold).</summary>
public class ClimbingSpikeComponent : ItemActionBase
{
    public GameObject climbingSpikePreviewPrefab;
    public GameObject climbingSpikePrefab;
}

/// <summary>How climbing a surface differs (ice, slippery rock).</summary>
public class ClimbModifierSurface : MonoBehaviour
{
    public float speedMultiplier = 1f;
    public float staminaUsageMultiplier = 1f;
    public float slipModifier;
    public bool onlySlideDown;
    public bool staticClimbCost;
    public bool overrideClimbAngle;
    public float alwaysClimbableRange;
    public float climbAngle = 60f;

    public float OverrideClimbAngle(Character character, float angle) => overrideClimbAngle ? climbAngle : angle;

    public void OnClimb(Character character)
    {
        if (slipModifier > 0f) character.data.slippy = Mathf.Max(character.data.slippy, slipModifier);
    }
}

/// <summary>A bridge that breaks under weight.</summary>
public class BreakableBridge : MonoBehaviourPun
{
    public float breakTime = 3f;

    /// <summary>Gives each plank a collision modifier (so stepping on it counts).</summary>
    public void AddCollisionModifiers()
    {
        foreach (var c in GetComponentsInChildren<Collider>(true))
            if (c.GetComponent<CollisionModifier>() == null) c.gameObject.AddComponent<CollisionModifier>();
    }
}

// ---- zones and weather ----

/// <summary>Water: swimming and cold.</summary>
public class WaterZone : MonoBehaviour
{
    public Bounds bounds = new Bounds(Vector3.zero, Vector3.one * 10f);
}

/// <summary>A zone with a special day's look.</summary>
public class SpecialDayZone : MonoBehaviour
{
    public Bounds bounds = new Bounds(Vector3.zero, Vector3.one * 100f);
    public Bounds outerBounds = new Bounds(Vector3.zero, Vector3.one * 140f);
    public float blendSize = 40f;
    public DayNightProfile profile;
    public float blend = 1f;
}

/// <summary>Picks the special day (events) and drives its zones.</summary>
public class SpecialDayManager : MonoBehaviour
{
    public static SpecialDayManager instance;

    public bool isSpecialDay;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        foreach (var zone in FindObjectsByType<SpecialDayZone>(FindObjectsSortMode.None))
            if (zone != null && DayNightManager.instance != null) DayNightManager.instance.specialDaySkyBlend = zone.blend;
    }
}

/// <summary>The look of a storm in a wind zone.</summary>
public class StormVisual : MonoBehaviour
{
    public enum StormType { Snow, Sand, Rain, Wind }

    public StormType stormType;
}

/// <summary>The gloom's status field (drowsiness in the dark).</summary>
public class StatusFieldGloom : MonoBehaviour
{
    public Vector3 size = new Vector3(200f, 80f, 200f);
    public float statusAmountPerSecond = 0.01f;
}

/// <summary>Spawns tornadoes in its area from time to time.</summary>
public class TornadoSpawner : MonoBehaviourPun
{
    public GameObject tornadoPrefab;
    public float minSpawnTime = 60f;
    public float maxSpawnTime = 180f;
}

/// <summary>Spawns rocks out of the volcano.</summary>
public class EruptionSpawner : MonoBehaviourPun
{
    public GameObject eruptionPrefab;
    public float interval = 30f;
}

/// <summary>Lava that rises over time in the caldera.</summary>
public class LavaRising : MonoBehaviourPun
{
    public enum RisingFieldType { Lava, Water, Fog }

    public RisingFieldType risingFieldType;
    public Segment requiredSegment = Segment.Caldera;
    public bool waitForEvent;
    public bool started;
    public Transform heightMinimumTransform;
    public Transform lava;
    public Transform topTransform;
    public float initialWaitTime = 60f;
    public float travelTime = 600f;
    public float timeTraveled;

    private void Update()
    {
        if (!started)
        {
            if (waitForEvent || MapHandler.Instance == null || MapHandler.Instance.currentSegment < (int)requiredSegment) return;
            initialWaitTime -= Time.deltaTime;
            if (initialWaitTime > 0f) return;
            started = true;
        }
        if (lava == null || topTransform == null || timeTraveled >= travelTime) return;
        timeTraveled += Time.deltaTime;
        float from = heightMinimumTransform != null ? heightMinimumTransform.position.y : lava.position.y;
        var p = lava.position;
        p.y = Mathf.Lerp(from, topTransform.position.y, timeTraveled / travelTime);
        lava.position = p;
    }
}

/// <summary>Spawns mushroom zombies.</summary>
public class MushroomZombieSpawner : MonoBehaviourPun
{
    public bool cullRandomly = true;
    public GameObject zombiePrefab;
    public float spawnRadius = 5f;
}

/// <summary>The game's version shown in a corner.</summary>
public class VersionString : MonoBehaviour
{
    public TMPro.TextMeshProUGUI text;
}

/// <summary>Connecting to and leaving rooms from menus.</summary>
public class NetworkConnector : MonoBehaviour
{
    public static void LeaveRoom()
    {
        if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
    }

    public static void Disconnect() => PhotonNetwork.Disconnect();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowCrossplayModal() { }
}

[Serializable]
public class PSC_Perlin3D : PropSpawnerConstraint
{
    public float perlinSize = 10f;
    public Vector2 minMax = new Vector2(0.5f, 1f);

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData) => true;
}

namespace Peak
{
    /// <summary>The scout statue kind at the summit's gates.</summary>
    public class ScoutStatue : MonoBehaviourPun
    {
        public int[] hasAmulets = new int[3];
        public Transform gemSpot;
        [SerializeField] private GameObject spawnedGem_master;
    }

    /// <summary>The area where a status field applies (bounds).</summary>
    public class StatusFieldBounds : MonoBehaviour
    {
        public Vector3 size = Vector3.one * 20f;
    }

    /// <summary>The void below the island.</summary>
    public class VoidBiome : MonoBehaviour
    {
        public static VoidBiome instance;

        public static bool VoidBiomeActive => instance != null && instance.gameObject.activeInHierarchy;

        public MapHandler.MapSegment segment;
        public Transform[] spawnPoints = Array.Empty<Transform>();

        private void Awake() => instance = this;
    }

    public class SpikeTrap : MonoBehaviourPun
    {
        public float damage = 0.25f;
    }

    public class SpikeRoller : MonoBehaviourPun
    {
        public float speed = 3f;
    }

    /// <summary>The portal through the summit's gate.</summary>
    public class PeakGatePortal : MonoBehaviourPun, IInteractibleConstant
    {
        public Transform destination;

        public bool holdOnFinish => false;
        public bool IsInteractible(Character interactor) => true;
        public bool IsConstantlyInteractable(Character interactor) => true;
        public float GetInteractTime(Character interactor) => 1f;
        public void Interact(Character interactor) { }
        public void CancelCast(Character interactor) { }
        public void ReleaseInteract(Character interactor) { }
        public void HoverEnter() { }
        public void HoverExit() { }
        public UnityEngine.Vector3 Center() => transform.position;
        public Transform GetTransform() => transform;
        public string GetInteractionText() => "ENTER";
        public string GetName() => "GATE";

        /// <summary>Takes the character through to the destination.</summary>
        public void Interact_CastFinished(Character interactor)
        {
            if (interactor != null && destination != null) interactor.WarpPlayer(destination.position, true);
        }
    }

    /// <summary>The parachute item.</summary>
    public class ParachuteItem : ItemActionBase
    {
        public float openHeight = 10f;
    }

    /// <summary>Spawns the flares for the ending.</summary>
    public class EndgameFlareSpawner : MonoBehaviourPun
    {
        public GameObject flarePrefab;
    }

    /// <summary>Forces the fog shader's height in its area.</summary>
    public class ForceFogShaderHeight : MonoBehaviour
    {
        public float height;
    }

    /// <summary>A baked light map that is kept compressed until it is needed.</summary>
    public class CompressableLightMap : MonoBehaviour
    {
        public Texture2D lastLightMap;

        private void OnDestroy() => DestroyLastLightMap();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DestroyLastLightMap()
        {
            if (lastLightMap != null) Destroy(lastLightMap);
            lastLightMap = null;
        }
    }

    /// <summary>A sphere that pushes characters away.</summary>
    public class AntiSphere : MonoBehaviour
    {
        public float radius = 5f;
        public float force = 10f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            foreach (var c in Character.AllCharacters)
                if (c != null && Vector3.Distance(c.Center, transform.position) < radius)
                    c.AddForce((c.Center - transform.position).normalized * force + Vector3.up);
        }
    }

    /// <summary>A ghost ball that floats after characters.</summary>
    public class GhostBall : MonoBehaviourPun
    {
        public float speed = 2f;

        private void FixedUpdate() => UpdateMovement();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateMovement()
        {
            var c = Character.localCharacter;
            if (c == null) return;
            transform.position = Vector3.MoveTowards(transform.position, c.Center + Vector3.up, speed * Time.fixedDeltaTime);
        }
    }
}

namespace Peak.Island
{
    /// <summary>A perch for the ravens (some only for ambience).</summary>
    public class RavenPerch : MonoBehaviour
    {
        [SerializeField] private bool isAmbiencePerch;

        public GameObject PerchedRaven;
    }
}
