// Stand-in for the game's items: Item (a world object that can lie on the ground or be held), its
// per-instance data (ItemInstanceData with keyed entries: uses, fuel, flare, backpack contents), the
// item database, the item actions (ItemActionBase/ItemAction and the Action_* components), cooking,
// and the backpack. Items are prefabs registered with the Photon pool by name; no art.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public enum ItemState : byte { Ground, Held, InBackpack }

/// <summary>The keys of an item's data entries.</summary>
public enum DataEntryKey : byte
{
    None = 0, BackpackData = 1, ItemUses = 2, FlareActive = 3, Color = 4, CookedAmount = 5, PetterItemData = 6,
    UseRemainingPercentage = 7, InstanceID = 8, SpawnedFrom = 9, Fuel = 10, Backpack = 11,
}

/// <summary>One value stored in an item's data.</summary>
public abstract class DataEntryValue
{
    public abstract DataEntryValue Copy();
}

public class FloatItemData : DataEntryValue
{
    public float Value;
    public override DataEntryValue Copy() => new FloatItemData { Value = Value };
    public override string ToString() => Value.ToString();
}

public class IntItemData : DataEntryValue
{
    public int Value;
    public override DataEntryValue Copy() => new IntItemData { Value = Value };
    public override string ToString() => Value.ToString();
}

public class BoolItemData : DataEntryValue
{
    public bool Value;
    public override DataEntryValue Copy() => new BoolItemData { Value = Value };
    public override string ToString() => Value.ToString();
}

public class OptionableIntItemData : DataEntryValue
{
    public bool HasData;
    public int Value;
    public override DataEntryValue Copy() => new OptionableIntItemData { HasData = HasData, Value = Value };
    public override string ToString() => HasData ? Value.ToString() : "none";
}

/// <summary>The contents of a backpack: its own item slots.</summary>
public class BackpackData : DataEntryValue
{
    public ItemSlot[] itemSlots;

    public void AddItem(Item prefab, ItemInstanceData data, byte slotID)
    {
        if (slotID < itemSlots.Length) itemSlots[slotID].SetItem(prefab, data);
    }

    public BackpackData()
    {
        itemSlots = new ItemSlot[4];
        for (byte i = 0; i < itemSlots.Length; i++) itemSlots[i] = new ItemSlot(i);
    }

    public int FilledSlotCount()
    {
        int n = 0;
        foreach (var s in itemSlots) if (!s.IsEmpty()) n++;
        return n;
    }

    public override DataEntryValue Copy()
    {
        var copy = new BackpackData();
        for (int i = 0; i < itemSlots.Length; i++) copy.itemSlots[i].SetItem(itemSlots[i].prefab, itemSlots[i].data);
        return copy;
    }
}

/// <summary>The data of one item instance: keyed entries.</summary>
public class ItemInstanceData
{
    public Guid guid;
    public Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    public ItemInstanceData(Guid guid) { this.guid = guid; }

    public bool HasData(DataEntryKey key) => data.ContainsKey(key);

    public T RegisterNewEntry<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        var value = new T();
        data[key] = value;
        return value;
    }

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        if (data.TryGetValue(key, out var v) && v is T t) { value = t; return true; }
        value = null;
        return false;
    }

    public ItemInstanceData Copy()
    {
        var copy = new ItemInstanceData(Guid.NewGuid());
        foreach (var kv in data) copy.data[kv.Key] = kv.Value.Copy();
        return copy;
    }
}

/// <summary>A slot of a player's inventory (or of a backpack).</summary>
public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot(byte slotID) { itemSlotID = slotID; }

    public bool IsEmpty() => prefab == null;

    public void SetItem(Item itemPrefab, ItemInstanceData itemData)
    {
        prefab = itemPrefab;
        data = itemData ?? new ItemInstanceData(Guid.NewGuid());
    }

    public void EmptyOut()
    {
        prefab = null;
        data = null;
    }

    public virtual string GetPrefabName() => prefab != null ? prefab.gameObject.name : "";

    public override string ToString() => itemSlotID + ": " + (IsEmpty() ? "empty" : GetPrefabName());
}

/// <summary>The slot on a player's back that holds a backpack.</summary>
public class BackpackSlot : ItemSlot
{
    public enum BackpackType { Backpack, Fannypack, Jetpack, Rocketpack, TEAM }

    public BackpackType backpackType;

    public bool hasBackpack => !IsEmpty();

    public BackpackSlot(byte slotID) : base(slotID) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetPrefabName() => prefab != null ? prefab.gameObject.name : "Backpack";
}

/// <summary>Every item of the game by id.</summary>
public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public List<Item> Objects = new List<Item>();
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();

    /// <summary>Adds an item prefab (and registers it with the network pool under its name).</summary>
    public void Add(Item item)
    {
        if (item == null) return;
        Objects.Add(item);
        itemLookup[item.itemID] = item;
        GamePrefabPool.RegisterPrefab(item.gameObject.name, item.gameObject);
    }

    public static bool TryGetItem(ushort itemID, out Item item) => Instance.itemLookup.TryGetValue(itemID, out item);

    public static Item GetItem(string name)
    {
        foreach (var item in Instance.Objects)
            if (item != null && item.gameObject.name == name) return item;
        return null;
    }
}

/// <summary>An item: on the ground, held or in a backpack.</summary>
public class Item : MonoBehaviourPun, IInteractible
{
    [Serializable]
    public class ItemUIData
    {
        public string itemName = "";
        public Texture2D icon;
        public bool hasMainInteract = true;
        public string mainInteractPrompt = "";
        public bool hasSecondInteract;
        public string secondaryInteractPrompt = "";
        public bool hasScrollingInteract;
        public string scrollInteractPrompt = "";
        public bool canDrop = true;
        public bool canPocket = true;
        public bool canBackpack = true;
        public bool canThrow = true;
        public bool isShootable;
    }

    public static readonly List<Item> ALL_ACTIVE_ITEMS = new List<Item>();
    public static readonly List<Item> ALL_ITEMS = new List<Item>();
    public static readonly int PROPERTY_INTERACTABLE = Shader.PropertyToID("_Interactable");

    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public ItemState itemState;
    public ItemInstanceData data;
    public Rigidbody rig;
    public ItemCooking cooking;
    public Character holderCharacter;
    public Character trueHolderCharacter;
    public Character lastHolderCharacter;
    public Character lastThrownCharacter;
    public float lastThrownTime;
    public int totalUses = -1;
    public float usingTimePrimary;
    public float castProgress;
    public bool isUsingPrimary;
    public bool isUsingSecondary;
    public int carryWeight = 1;

    public int CarryWeight => carryWeight;
    public bool canUseOnFriend;
    public bool finishedCast;
    public bool gliderHold;
    public bool rightHandOnly;
    public float mass = 1f;
    public Vector3 defaultPos = new Vector3(0.3f, -0.2f, 0.5f);
    public Vector3 defaultForward = Vector3.forward;
    public Optionable<bool> overrideUsability;

    public Action OnPrimaryStarted;
    public Action OnPrimaryHeld;
    public Action OnPrimaryFinishedCast;
    public Action OnPrimaryCancelled;
    public Action OnSecondaryStarted;
    public Action OnSecondaryHeld;
    public Action OnSecondaryFinishedCast;
    public Action OnSecondaryCancelled;
    public Action<float> OnScrolled;
    public Action OnConsumed;
    public Action onStashAction;
    public Action<ItemState> OnStateChange;

    private void Awake()
    {
        if (rig == null) rig = GetComponent<Rigidbody>();
        if (cooking == null) cooking = GetComponent<ItemCooking>();
        if (data == null) data = new ItemInstanceData(Guid.NewGuid());
        ALL_ITEMS.Add(this);
    }

    private void OnDestroy() => ALL_ITEMS.Remove(this);

    private void OnEnable() { if (!ALL_ACTIVE_ITEMS.Contains(this)) ALL_ACTIVE_ITEMS.Add(this); }

    private void OnDisable() => ALL_ACTIVE_ITEMS.Remove(this);

    /// <summary>Makes an instance of an item prefab in the world (through the network pool).</summary>
    public static Item Spawn(Item prefab, Vector3 position, Quaternion rotation)
    {
        GameObject go = null;
        if (PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) go = PhotonNetwork.Instantiate(prefab.gameObject.name, position, rotation);
        if (go == null) go = Instantiate(prefab.gameObject, position, rotation);
        return go.GetComponent<Item>();
    }

    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new() => GetData(key, () => new T());

    public T GetData<T>(DataEntryKey key, Func<T> createDefault) where T : DataEntryValue
    {
        data ??= new ItemInstanceData(Guid.NewGuid());
        if (data.TryGetDataEntry(key, out T value)) return value;
        value = createDefault();
        data.data[key] = value;
        return value;
    }

    public bool HasData(DataEntryKey key) => data != null && data.HasData(key);

    public string GetItemName(ItemInstanceData data = null) => string.IsNullOrEmpty(UIData.itemName) ? gameObject.name : UIData.itemName;

    public void SetState(ItemState state, Character holder = null)
    {
        itemState = state;
        OnStateChange?.Invoke(state);
        holderCharacter = state == ItemState.Held ? holder : null;
        if (holder != null) { trueHolderCharacter = holder; lastHolderCharacter = holder; }
        if (rig != null) rig.isKinematic = state != ItemState.Ground;
    }

    public void SetUseRemainingPercentage(float percentage) => GetData<FloatItemData>(DataEntryKey.UseRemainingPercentage).Value = percentage;

    public void ForceSyncForFrames(int frames = 10) { }

    // ---- picking up ----

    public bool holdOnFinish => false;
    public bool IsInteractible(Character interactor) => itemState == ItemState.Ground;
    public void Interact(Character interactor)
    {
        if (interactor != null && interactor.photonView != null) RequestPickup(interactor.photonView);
    }
    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => transform.position;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => "PICK UP";
    public string GetName() => GetItemName();

    /// <summary>A character asks to pick this item up; the master adds it to the player's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestPickup(PhotonView characterView)
    {
        var character = characterView != null ? characterView.GetComponent<Character>() : null;
        if (character == null || character.player == null || itemState != ItemState.Ground) return;
        if (character.player.AddItem(itemID, data, out ItemSlot slot))
        {
            character.refs.items?.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
            if (PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode) PhotonNetwork.Destroy(gameObject);
            else Destroy(gameObject);
        }
    }

    public void CancelUseSecondary()
    {
        if (!isUsingSecondary) return;
        isUsingSecondary = false;
        OnSecondaryCancelled?.Invoke();
    }

    /// <summary>The secondary use finished (feeding a friend, for instance).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishCastSecondary()
    {
        isUsingSecondary = false;
        OnSecondaryFinishedCast?.Invoke();
    }

    public IEnumerator ConsumeDelayed(bool ignoreActions = false)
    {
        yield return null;
        Consume();
    }

    public void Consume(int consumerID = -1)
    {
        OnConsumed?.Invoke();
        var holder = holderCharacter;
        if (holder != null && holder.refs.items != null) holder.refs.items.DestroyHeldItemRpc();
    }
}

/// <summary>A part of an item that keeps state in the item's data.</summary>
public class ItemComponent : MonoBehaviourPun
{
    public Item item;

    public virtual void Awake() => item = GetComponent<Item>();

    public bool HasData(DataEntryKey key) => item != null && item.HasData(key);

    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new() => item.GetData<T>(key);
}

/// <summary>A flare: lit, it burns and can be seen (and calls the helicopter at the summit).</summary>
public class Flare : ItemComponent
{
    public float burnTime = 60f;

    public void LightFlare() => GetData<BoolItemData>(DataEntryKey.FlareActive).Value = true;
}

/// <summary>A component that gives an item behaviour (subscribes to its events).</summary>
public class ItemActionBase : MonoBehaviourPun
{
    public Item item;

    public Character character => item != null ? item.holderCharacter : null;

    public virtual void Awake() => item = GetComponent<Item>();

    public virtual void OnEnable() => Subscribe();

    public virtual void OnDisable() => Unsubscribe();

    public virtual void Start() { }

    public virtual void Subscribe() { }

    public virtual void Unsubscribe() { }
}

/// <summary>An item action that runs when the primary (or secondary) use is pressed or finished.</summary>
public class ItemAction : ItemActionBase
{
    public bool OnPressed;
    public bool OnHeld;
    public bool OnReleased;
    public bool OnCastFinished = true;
    public bool OnCancelled;
    public bool OnConsumed;

    public override void Subscribe()
    {
        if (item == null) return;
        if (OnPressed) item.OnPrimaryStarted += RunAction;
        if (OnHeld) item.OnPrimaryHeld += RunAction;
        if (OnCastFinished) item.OnPrimaryFinishedCast += RunAction;
        if (OnCancelled) item.OnPrimaryCancelled += RunAction;
        if (OnConsumed) item.OnConsumed += RunAction;
    }

    public override void Unsubscribe()
    {
        if (item == null) return;
        item.OnPrimaryStarted -= RunAction;
        item.OnPrimaryHeld -= RunAction;
        item.OnPrimaryFinishedCast -= RunAction;
        item.OnPrimaryCancelled -= RunAction;
        item.OnConsumed -= RunAction;
    }

    public virtual void RunAction() { }
}

public class Action_ReduceUses : ItemAction
{
    public override void RunAction()
    {
        var uses = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        if (!uses.HasData) { uses.HasData = true; uses.Value = item.totalUses; }
        if (uses.Value > 0) uses.Value--;
        if (item.totalUses > 0) item.SetUseRemainingPercentage(uses.Value / (float)item.totalUses);
        if (uses.Value == 0 && item.totalUses > 0) item.Consume();
    }
}

public class Action_ApplyAffliction : ItemAction
{
    public Affliction affliction;
    public Affliction[] extraAfflictions = Array.Empty<Affliction>();

    public override void RunAction()
    {
        var target = character;
        if (target == null || target.refs.afflictions == null) return;
        if (affliction != null) target.refs.afflictions.AddAffliction(affliction);
        foreach (var extra in extraAfflictions) target.refs.afflictions.AddAffliction(extra);
    }
}

public class Action_ApplyMassAffliction : Action_ApplyAffliction
{
    public float radius = 5f;

    /// <summary>On each client: the local character gets the afflictions when in range.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TryAddAfflictionToLocalCharacter(bool ignoreRange)
    {
        var c = Character.localCharacter;
        var center = character != null ? character.Center : transform.position;
        if (c == null || c.refs.afflictions == null || (!ignoreRange && Vector3.Distance(c.Center, center) > radius)) return;
        if (affliction != null) c.refs.afflictions.AddAffliction(affliction);
        foreach (var extra in extraAfflictions) c.refs.afflictions.AddAffliction(extra);
    }

    public override void RunAction()
    {
        var center = character != null ? character.Center : transform.position;
        foreach (var c in Character.AllCharacters)
        {
            if (c == null || c.refs.afflictions == null || Vector3.Distance(c.Center, center) > radius) continue;
            if (affliction != null) c.refs.afflictions.AddAffliction(affliction);
            foreach (var extra in extraAfflictions) c.refs.afflictions.AddAffliction(extra);
        }
    }
}

public class Action_ModifyStatus : ItemAction
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float changeAmount;

    public override void RunAction() => character?.refs.afflictions?.AdjustStatus(statusType, changeAmount);
}

public class Action_RestoreHunger : ItemAction
{
    public float restorationAmount;

    public override void RunAction() => character?.refs.afflictions?.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, restorationAmount);
}

public class Action_GiveExtraStamina : ItemAction
{
    public float amount;

    public override void RunAction() => character?.AddExtraStamina(amount);
}

public class Action_Spawn : ItemAction
{
    public GameObject objectToSpawn;
    public Transform spawnPoint;

    public override void RunAction()
    {
        var at = spawnPoint != null ? spawnPoint : transform;
        photonView.RPC(nameof(RPCSpawn), RpcTarget.All, at.position, at.rotation);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPCSpawn(Vector3 position, Quaternion rotation)
    {
        if (objectToSpawn != null) Instantiate(objectToSpawn, position, rotation);
    }
}

public class Action_RaycastDart : ItemAction
{
    public float maxDistance = 30f;
    public Affliction[] afflictionsOnHit = Array.Empty<Affliction>();

    public override void RunAction()
    {
        var from = character;
        if (from == null) return;
        if (!Physics.Raycast(from.Head, from.data.lookDirection, out RaycastHit hit, maxDistance)) return;
        var target = hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
        photonView.RPC(nameof(RPC_DartImpact), RpcTarget.All, target != null ? target.photonView.ViewID : -1, from.Head, hit.point);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_DartImpact(int characterID, Vector3 origin, Vector3 endpoint)
    {
        var view = characterID >= 0 ? PhotonView.Find(characterID) : null;
        var target = view != null ? view.GetComponent<Character>() : null;
        if (target?.refs.afflictions == null) return;
        foreach (var a in afflictionsOnHit) target.refs.afflictions.AddAffliction(a);
    }
}

public class Action_SuperJumpAmulet : Action_ApplyAffliction
{
    public float petrifyPerUse = 0.1f;
}

public class Action_InflictPoison : ItemAction
{
    public float poisonPerSecond = 0.05f;
    public float inflictionTime = 5f;

    public override void RunAction()
    {
        var target = character;
        if (target?.refs.afflictions == null) return;
        target.refs.afflictions.AddAffliction(new Affliction_PoisonOverTime { totalTime = inflictionTime, statusPerSecond = poisonPerSecond });
    }
}

public class Action_Die : ItemAction
{
    public override void RunAction()
    {
        var target = character;
        if (target != null && target.photonView != null) target.photonView.RPC("RPCA_Die", RpcTarget.All);
    }
}

public class Action_SacrificeFriend : ItemAction { }

public class Action_Numb : ItemAction
{
    public float numbTime = 10f;
}

public class Action_CallScoutmaster : ItemAction { }

public class Action_AddOrRemoveThorns : ItemAction
{
    public int thornCount = 1;

    public override void RunAction() => character?.refs.afflictions?.AdjustStatus(CharacterAfflictions.STATUSTYPE.Thorns, thornCount * 0.05f);
}

public class Action_ClearAllStatus : ItemAction
{
    public bool excludeCurse = true;

    public override void RunAction() => character?.refs.afflictions?.ClearAllStatus(excludeCurse);
}

public class Action_ApplyInfiniteStamina : ItemAction
{
    public float buffTime = 10f;

    public override void RunAction() => character?.refs.afflictions?.AddAffliction(new Affliction_InfiniteStamina { totalTime = buffTime });
}

public class Action_HealingGem : ItemAction
{
    public float healAmount = 0.5f;

    public override void RunAction() => character?.refs.afflictions?.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, healAmount);
}

public class Action_MoraleBoost : ItemAction
{
    public float boostRadius = 10f;
    public float staminaAdd = 0.25f;

    public override void RunAction()
    {
        var from = character;
        if (from == null) return;
        foreach (var c in Character.AllCharacters)
            if (c != null && Vector3.Distance(c.Center, from.Center) <= boostRadius) c.AddExtraStamina(staminaAdd);
    }
}

public class Action_LaunchPlayer : ItemAction
{
    public float launchForce = 30f;

    public override void RunAction() => character?.AddForce(Vector3.up * launchForce);
}

public class Action_RandomMushroomEffect : ItemAction
{
    public static int[] BadEffects = { 0, 2, 5 };
    public static int[] GoodEffects = { 1, 3, 4 };

    public int mushroomTypeIndex;
    public bool useDebugEffect;
    public int debugEffect;

    public override void RunAction() => RunRandomEffect();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RunRandomEffect()
    {
        var target = character;
        if (target == null) return;
        target.AddForce(Vector3.up * UnityEngine.Random.Range(0f, 20f));
    }
}

/// <summary>Cooking an item at a fire; too much makes some explode.</summary>
public class ItemCooking : MonoBehaviourPun
{
    public Item item;
    public int timesCookedLocal;
    public bool canBeCooked = true;
    public bool explodeWhenCooked;

    private void Awake() => item = GetComponent<Item>();

    public void FinishCooking()
    {
        timesCookedLocal++;
        if (item != null) item.GetData<IntItemData>(DataEntryKey.CookedAmount).Value = timesCookedLocal;
        if (explodeWhenCooked) CookingExplodeImpl();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CookingExplodeImpl()
    {
        if (item != null) Destroy(item.gameObject);
    }
}

/// <summary>Which mushroom does what in this run.</summary>
public class MushroomManager : MonoBehaviour
{
    public static MushroomManager instance;

    public int[] mushroomEffects = { 0, 1, 2, 3, 4, 5 };

    private void Awake() => instance = this;

    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>The jetpack worn on the back.</summary>
public class JetpackItem : Item
{
    public AudioSource jetpackLoop;
}

/// <summary>A backpack item: holds its own slots.</summary>
public class Backpack : Item
{
    public float fuel;
    public BackpackSlot.BackpackType backpackType;
    public int slotCount = 4;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddFuel(float amount) => fuel += amount;
}

/// <summary>Where a backpack is: worn by a character or lying as an item.</summary>
public struct BackpackReference
{
    public enum BackpackType { Item, Equipped }

    public BackpackType type;
    public PhotonView view;

    public static BackpackReference GetFromBackpackItem(Item item) => new BackpackReference { type = BackpackType.Item, view = item != null ? item.photonView : null };

    public static BackpackReference GetFromEquippedBackpack(Character character) => new BackpackReference { type = BackpackType.Equipped, view = character != null ? character.photonView : null };

    public BackpackData GetData()
    {
        if (view == null) return null;
        if (type == BackpackType.Item)
        {
            var item = view.GetComponent<Item>();
            return item != null ? item.GetData<BackpackData>(DataEntryKey.BackpackData) : null;
        }
        var player = view.GetComponent<Character>()?.player;
        if (player == null || player.backpackSlot.IsEmpty()) return null;
        return player.backpackSlot.data.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData d) ? d : player.backpackSlot.data.RegisterNewEntry<BackpackData>(DataEntryKey.BackpackData);
    }

    public BackpackVisuals GetVisuals() => view != null ? view.GetComponentInChildren<BackpackVisuals>() : null;
}

/// <summary>The look of a backpack's contents (the items shown on it).</summary>
public class BackpackVisuals : MonoBehaviour
{
    public Transform[] backpackSlots = Array.Empty<Transform>();

    public void RefreshVisuals() { }
}

/// <summary>The backpack shown on a character's back.</summary>
public class BackpackOnBackVisuals : BackpackVisuals
{
    public Character character;
    public BackpackSlot.BackpackType backpackType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor) => interactor != null && interactor != character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName() => character != null ? character.characterName + "'s backpack" : "Backpack";
}

/// <summary>
/// The items the stand-in game ships: a handful of plain prefabs (inactive objects kept across scenes)
/// with the components that make them what they are, added to the ItemDatabase and the network pool.
/// </summary>
public static class GameItems
{
    static bool _made;

    public static void RegisterDefaults()
    {
        if (_made) return;
        _made = true;
        var root = new GameObject("ItemPrefabs");
        root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(root);
        ushort id = 0;
        Item Make<T>(string name, int uses = -1) where T : Item
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.AddComponent<PhotonView>();
            go.AddComponent<Rigidbody>();
            var item = go.AddComponent<T>();
            item.itemID = id++;
            item.totalUses = uses;
            item.UIData.itemName = name.ToUpperInvariant();
            if (uses > 0) go.AddComponent<Action_ReduceUses>();
            ItemDatabase.Instance.Add(item);
            return item;
        }
        Make<Backpack>("Backpack");
        Make<Item>("RopeSpool").gameObject.AddComponent<RopeSpool>();
        Make<Item>("Flare", 1).gameObject.AddComponent<Flare>();
        var bandages = Make<Item>("Bandages", 1).gameObject.AddComponent<Action_ModifyStatus>();
        bandages.statusType = CharacterAfflictions.STATUSTYPE.Injury;
        bandages.changeAmount = -0.3f;
        Make<Item>("Marshmallow", 1).gameObject.AddComponent<Action_RestoreHunger>().restorationAmount = 0.3f;
        Make<Item>("Energy Drink", 1).gameObject.AddComponent<Action_GiveExtraStamina>().amount = 0.25f;
        Make<Item>("Dynamite").gameObject.AddComponent<Dynamite>();
        Make<Item>("Balloon").gameObject.AddComponent<Balloon>();
        Make<Item>("ClimbingSpike", 1).gameObject.AddComponent<ClimbingSpikeComponent>();
        Make<Item>("Glider").gameObject.AddComponent<Glider>();
        Make<Item>("Parasol").gameObject.AddComponent<Parasol>();
        Make<Item>("Lantern");
        Make<Item>("Compass");
    }
}
