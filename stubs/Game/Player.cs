// Stand-in for the game's player objects (global Player, not Photon's): one per connected player with
// the inventory (item slots, backpack slot) and its character; PlayerHandler finds them by actor
// number; PlayerConnectionLog lists joins and leaves; ReconnectData remembers a leaving character.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

/// <summary>A player of the room: inventory and character.</summary>
public class Player : MonoBehaviourPun
{
    public static Player localPlayer;

    public ItemSlot[] itemSlots;
    public BackpackSlot backpackSlot;
    public ItemSlot tempFullSlot = new ItemSlot(250);
    public Character character;
    public CharacterCustomizationData customizationData = new CharacterCustomizationData();
    public bool hasClosedEndScreen;
    public bool doneWithCutscene;

    public Player()
    {
        itemSlots = new ItemSlot[3];
        for (byte i = 0; i < itemSlots.Length; i++) itemSlots[i] = new ItemSlot(i);
        backpackSlot = new BackpackSlot(3);
    }

    private void Awake()
    {
        if (photonView != null && photonView.IsMine) localPlayer = this;
        PlayerHandler.Register(this);
    }

    private void OnDestroy()
    {
        PlayerHandler.Unregister(this);
        if (localPlayer == this) localPlayer = null;
    }

    public ItemSlot GetItemSlot(byte slotID)
    {
        if (slotID < itemSlots.Length) return itemSlots[slotID];
        return slotID == backpackSlot.itemSlotID ? backpackSlot : null;
    }

    public bool HasEmptySlot(ushort itemID)
    {
        foreach (var slot in itemSlots) if (slot.IsEmpty()) return true;
        return false;
    }

    /// <summary>Puts an item into the first free slot (a backpack into the backpack slot).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        slot = null;
        if (!ItemDatabase.TryGetItem(itemID, out Item prefab)) return false;
        if (prefab is Backpack)
        {
            if (!backpackSlot.IsEmpty()) return false;
            slot = backpackSlot;
        }
        else
            foreach (var s in itemSlots)
                if (s.IsEmpty()) { slot = s; break; }
        if (slot == null) return false;
        slot.SetItem(prefab, instanceData ?? new ItemInstanceData(Guid.NewGuid()));
        return true;
    }

    public void EmptySlot(Optionable<byte> slot, bool sync = true)
    {
        if (!slot.IsSome) return;
        GetItemSlot(slot.Value)?.EmptyOut();
    }

    public void EmptyAllSlots()
    {
        foreach (var s in itemSlots) s.EmptyOut();
        backpackSlot.EmptyOut();
    }

    /// <summary>The master tells this player they are kicked: back to the title screen.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_GetKicked(PhotonMessageInfo info)
    {
        if (!photonView.IsMine) return;
        GameHandler.GetService<ConnectionService>().StateMachine.SwitchState<KickedState>(false);
    }
}

/// <summary>Finds the players and their characters by actor number.</summary>
public static class PlayerHandler
{
    static readonly Dictionary<int, Player> Players = new Dictionary<int, Player>();

    internal static void Register(Player player)
    {
        if (player.photonView != null && player.photonView.Owner != null) Players[player.photonView.Owner.ActorNumber] = player;
    }

    internal static void Unregister(Player player)
    {
        foreach (var kv in new List<KeyValuePair<int, Player>>(Players))
            if (kv.Value == player) Players.Remove(kv.Key);
    }

    public static bool TryGetPlayer(int actorNumber, out Player player)
    {
        if (Players.TryGetValue(actorNumber, out player) && player != null) return true;
        foreach (var p in UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None))
            if (p.photonView != null && p.photonView.Owner != null && p.photonView.Owner.ActorNumber == actorNumber)
            {
                Players[actorNumber] = player = p;
                return true;
            }
        player = null;
        return false;
    }

    public static bool Exists(Photon.Realtime.Player player) => player != null && TryGetPlayer(player.ActorNumber, out _);

    public static Character GetPlayerCharacter(Photon.Realtime.Player player)
    {
        if (player == null) return null;
        foreach (var c in Character.AllCharacters)
            if (c != null && c.photonView != null && c.photonView.Owner != null && c.photonView.Owner.ActorNumber == player.ActorNumber && !c.isBot)
                return c;
        return null;
    }

    public static IEnumerable<Player> GetAllPlayers()
    {
        foreach (var p in Players.Values) if (p != null) yield return p;
    }

    /// <summary>The master kicks a player: their Player object gets RPC_GetKicked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Kick(int actorNumber)
    {
        if (!PhotonNetwork.IsMasterClient) return;
        if (!TryGetPlayer(actorNumber, out Player player)) return;
        var target = PhotonNetwork.CurrentRoom?.GetPlayer(actorNumber);
        if (target != null) player.photonView.RPC(nameof(Player.RPC_GetKicked), target);
    }
}

/// <summary>The lines on screen that say who joined and who left.</summary>
public class PlayerConnectionLog : MonoBehaviourPunCallbacks
{
    public readonly List<string> messages = new List<string>();
    public Color joinedColor = new Color(0.6f, 1f, 0.6f);
    public Color leftColor = new Color(1f, 0.6f, 0.6f);

    public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer) => AddMessage(newPlayer.NickName + " joined");

    public override void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer) => AddMessage(otherPlayer.NickName + " left");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddMessage(string message)
    {
        messages.Add(message);
        if (messages.Count > 8) messages.RemoveAt(0);
    }
}

/// <summary>What is kept of a character that left, so it can come back where it was.</summary>
public class ReconnectData
{
    static readonly Dictionary<string, ReconnectData> Kept = new Dictionary<string, ReconnectData>();

    /// <summary>Keeps what a leaving player's character was (by user id).</summary>
    public static void Remember(string userId, ReconnectData data)
    {
        if (!string.IsNullOrEmpty(userId) && data != null) Kept[userId] = data;
    }

    public static bool TryGet(string userId, out ReconnectData data) => Kept.TryGetValue(userId ?? "", out data);

    public bool isValid;
    public bool dead;
    public Vector3 position;
    public float[] currentStatuses;
    public Segment mapSegment;

    /// <summary>Reads a character; positions above the top (1300) or behind the map (-2000) are not kept.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ReconnectData CreateFromCharacter(Character character)
    {
        var data = new ReconnectData { isValid = character != null };
        if (character == null) return data;
        data.dead = character.data.dead;
        data.position = character.Center;
        if (data.position.y > 1300f || data.position.z < -2000f) data.isValid = false;
        data.currentStatuses = (float[])character.refs.afflictions?.currentStatuses.Clone();
        data.mapSegment = MapHandler.Instance != null ? MapHandler.Instance.GetCurrentSegment() : Segment.Beach;
        return data;
    }
}
