/*
 * Makes a held item ignore physics collisions with its holder and plays item sounds on every
 * client. When the item becomes held, every collider on the item, inactive ones included, stops
 * colliding with every collider on the holder. When the local holder finishes a primary cast, a
 * "use" sound is sent by RPC to all clients. A static helper adds knockback to a character, and a
 * separate action applies effect arrays to a character.
 */
using System;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Build.Items;

public sealed class ForgeItemCore : MonoBehaviourPun
{
    private Item _item;
    /// <summary>
    /// The last holder whose colliders were ignored, so repeated Held events for the same holder
    /// skip the nested collider loop.
    /// </summary>
    private Character _ignoredFor;
    internal static void Push(Character c, Vector3 dir, float metersPerSecond, float seconds)
    {
        // A near-zero direction cannot be normalized into a usable vector, so such pushes are
        // dropped.
        if (c == null || metersPerSecond <= 0f || dir.sqrMagnitude < .000001f) return;
        // The speed varies by up to 8% either way: 10 m/s becomes somewhere from 9.2 to 10.8.
        ForgeKnockback.Add(c, dir.normalized * metersPerSecond * UnityEngine.Random.Range(.92f, 1.08f), seconds);
    }
    public string[] SoundKeys = Array.Empty<string>();
    public string[] SoundSources = Array.Empty<string>();
    public string SoundDir = "";
    public float SoundVolume = 1f;

    void OnEnable()
    {
        _item = GetComponent<Item>();
        if (_item == null) return;
        _item.OnStateChange += OnState;
        if (Has("use")) _item.OnPrimaryFinishedCast += OnUsed;
        // This handles an item that is already held when enabled; Start repeats the check, and
        // _ignoredFor keeps the second call from redoing the loop.
        if (_item.itemState == ItemState.Held) OnState(ItemState.Held);
    }

    void OnDisable()
    {
        if (_item == null) return;
        _item.OnStateChange -= OnState;
        _item.OnPrimaryFinishedCast -= OnUsed;
    }

    void Start()
    {
        if (_item != null && _item.itemState == ItemState.Held) OnState(ItemState.Held);
    }

    private void OnState(ItemState state)
    {
        if (state != ItemState.Held) return;
        var holder = _item.holderCharacter;
        if (holder == null || holder == _ignoredFor) return;
        _ignoredFor = holder;

        Collider[] projectiles = GetComponentsInChildren<Collider>(true);
        Collider[] owner = holder.GetComponentsInChildren<Collider>(true);
        foreach (var p in projectiles)
            foreach (var h in owner)
                if (p != null && h != null) Physics.IgnoreCollision(p, h, true);
    }

    private void OnUsed()
    {
        if (_item != null && _item.holderCharacter != null && _item.holderCharacter.IsLocal) PlayAll("use");
    }

    internal bool Has(string evt) => Array.IndexOf(SoundKeys, evt) >= 0 && !string.IsNullOrEmpty(Source(evt));
    private string Source(string evt)
    {
        int i = Array.IndexOf(SoundKeys, evt);
        // The keys and sources arrays are parallel, so a key with no source at the same index
        // gives null.
        return i < 0 || i >= SoundSources.Length ? null : SoundSources[i];
    }

    internal void PlayLocal(string evt, Vector3 pos) => ItemSounds.Play(Source(evt), SoundDir, pos, SoundVolume);
    internal void PlayAll(string evt)
    {
        if (!Has(evt) || photonView == null) return;
        // With RpcTarget.All the sender plays the sound through this RPC as well, using the
        // position at the moment of sending.
        photonView.RPC(nameof(RPC_ForgeSound), RpcTarget.All, evt, transform.position);
    }
    [PunRPC] public void RPC_ForgeSound(string evt, Vector3 pos) => PlayLocal(evt, pos);
}

public sealed class ForgeEffectsAction : ItemAction
{
    public string[] Types = Array.Empty<string>();
    public float[] Seconds = Array.Empty<float>();
    public float[] Amounts = Array.Empty<float>();
    public override void RunAction()
    {
        if (character == null) return;
        ForgeEffects.Apply(character, Types, Seconds, Amounts);
    }
}
