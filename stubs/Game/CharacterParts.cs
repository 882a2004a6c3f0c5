// Stand-in for the parts of the game's Character: movement, climbing (walls, vines), afflictions
// (status bars), input, held items, ragdoll, balloons, customization, grabbing, backpack, network
// syncer, stats and animations. Each is a component on the character's root object; they keep their
// values and do the plain part of their job (no physics worth the name).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

/// <summary>Walking, jumping, the jetpack and the glider.</summary>
public class CharacterMovement : MonoBehaviourPun
{
    public Character character;
    public float movementForce = 10f;
    public float jumpImpulse = 600f;
    public float sprintMultiplier = 2f;
    public float maxGravity = -20f;
    public float jetpackFuel;
    public bool jetpackOn;
    public float balloonFloatMultiplier = 1f;
    public float balloonJumpMultiplier = 1f;
    public bool rocketActive;
    public bool rocketExploded;

    /// <summary>A parasol's drag on the whole body.</summary>
    public void ApplyParasolDrag(float drag, float xzDrag, bool ignoreRagdoll)
    {
        if (character.refs.ragdoll == null) return;
        foreach (var part in character.refs.ragdoll.partList)
            if (part != null) part.ParasolDrag(drag, xzDrag, ignoreRagdoll);
    }

    private void Awake() => character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (character == null || character.data.dead) return;
        if (character.input != null && character.input.jumpWasPressed && character.data.isGrounded) TryToJump();
        if (character.input != null && character.input.jumpIsPressed) TryJetpack();
        var held = character.data.currentItem;
        if (held != null && !character.data.isGrounded)
        {
            var glider = held.GetComponent<Glider>();
            if (glider != null) ApplyGlider(glider.extraDrag, glider.extraXZDrag, glider.soarForwardForce);
            var parasol = held.GetComponent<Parasol>();
            if (parasol != null && parasol.isOpen && character.refs.items != null) character.refs.items.AddParasolDrag(parasol.drag, parasol.xzDrag, 1f);
        }
    }

    public void TryToJump()
    {
        if (!character.UseStamina(0.05f)) return;
        character.data.isJumping = true;
        character.data.sinceJump = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryJetpack()
    {
        if (!jetpackOn || jetpackFuel <= 0f) return false;
        photonView.RPC(nameof(JetpackRPC), RpcTarget.All, Mathf.Max(0f, jetpackFuel - Time.fixedDeltaTime));
        return true;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void JetpackRPC(float fuel)
    {
        jetpackFuel = fuel;
        character.AddForce(Vector3.up * 20f);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RocketExplodeRPC()
    {
        rocketActive = false;
        rocketExploded = true;
        StartCoroutine(RocketRoutine());
    }

    private IEnumerator RocketRoutine()
    {
        float t = 0f;
        while (t < 0.5f)
        {
            t += Time.fixedDeltaTime;
            character.AddForce(Vector3.up * 40f);
            yield return new WaitForFixedUpdate();
        }
    }

    public void SuperJump() => StartCoroutine(SuperJumpRoutine());

    private IEnumerator SuperJumpRoutine()
    {
        for (int i = 0; i < 10; i++)
        {
            character.AddForce(Vector3.up * 30f);
            yield return new WaitForFixedUpdate();
        }
    }

    /// <summary>Drag of the held glider on the body, and its push forward.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyGlider(float extraDrag, float extraXZDrag, float soarForwardForce)
    {
        var item = character.data.currentItem;
        if (item != null && item.rig != null)
        {
            var v = item.rig.linearVelocity;
            item.rig.linearVelocity = new Vector3(v.x * extraXZDrag, v.y * extraDrag, v.z * extraXZDrag);
        }
        character.AddForce(character.data.lookDirection_Flat * soarForwardForce);
    }
}

/// <summary>Climbing walls: start, hold, stamina use.</summary>
public class CharacterClimbing : MonoBehaviourPun
{
    public Character character;
    public float climbSpeed = 1f;
    public float climbSpeedMod = 1f;
    public float maxAngle = 60f;
    public Vector2 playerSlide;
    public float outOfStamAttachSlide = 1f;
    public AnimationCurve convertFallVelToSlideCurve = AnimationCurve.Linear(0f, 0f, 20f, 2f);
    public float maxOutOfStamClimbTimeOnStartClimb = 1f;
    public float newSlideToOutOfStamClimbTimeFactor = 0.5f;
    public float climbDrag;

    private void Awake() => character = GetComponent<Character>();

    private void Update()
    {
        if (character == null || !character.IsLocal) return;
        if (character.input != null && character.input.interactWasPressed) TryClimb();
    }

    /// <summary>While climbing: follow the wall toward the requested position, using stamina by the angle.</summary>
    private void FixedUpdate()
    {
        if (character == null || !character.data.isClimbing || !character.IsLocal) return;
        var target = GetRequestedPostition();
        var hit = SampleWall(target);
        if (hit.collider != null)
        {
            character.data.climbPos = hit.point;
            character.data.climbNormal = hit.normal;
        }
        character.UseStamina(0.05f * Time.fixedDeltaTime * (1f + GetAngleUsage()));
        var hand = HandlePos();
        if (character.OutOfStamina() || Vector3.Distance(hand, character.Center) > 3f) StopAnyClimbing();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryClimb()
    {
        if (character.data.isClimbing || character.data.dead) return;
        TryToStartWallClimb(false, character.data.lookDirection, false, 1.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TryToStartWallClimb(bool forceAttempt, Vector3 overide, bool botGrab, float raycastDistance)
    {
        var dir = overide == Vector3.zero ? character.data.lookDirection : overide;
        if (!Physics.Raycast(character.Center, dir, out RaycastHit hit, raycastDistance)) return;
        if (!AcceptableGrabAngle(hit.normal, hit.collider)) return;
        photonView.RPC(nameof(StartClimbRpc), RpcTarget.All, hit.point, hit.normal);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartClimbRpc(Vector3 climbPos, Vector3 climbNormal)
    {
        character.data.isClimbing = true;
        character.OnStartClimb();
        character.data.climbPos = climbPos;
        character.data.climbNormal = climbNormal;
    }

    public Vector3 RaycastPos() => character.Center + character.data.climbNormal * 0.5f;

    public Vector3 GetVisualClimberPos(Vector3 climbPos, Vector3 climbNormal) => climbPos + climbNormal * 0.4f + Vector3.down * 0.5f;

    public void CheckFallDamage(RaycastHit hit)
    {
        float fall = -character.data.avarageVelocity.y;
        if (fall > 15f) character.refs.afflictions?.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, (fall - 15f) * 0.02f);
    }

    public void UpdateClimbDrag(ClimbModifierSurface modifier) => climbDrag = modifier != null ? modifier.slipModifier : 0f;

    public void StopAnyClimbing()
    {
        if (character.data.isClimbing) photonView.RPC(nameof(StopClimbingRpc), RpcTarget.All, 0f);
        character.data.isRopeClimbing = false;
        character.data.isVineClimbing = false;
        character.data.heldVine = null;
        character.data.heldRope = null;
    }

    [PunRPC]
    public void StopClimbingRpc(float setFall)
    {
        character.data.isClimbing = false;
        if (setFall > 0f) character.Fall(setFall);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AcceptableGrabAngle(Vector3 normal, Collider collider)
    {
        return Vector3.Angle(normal, Vector3.up) >= 90f - maxAngle || collider == null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAngleUsage() => Mathf.InverseLerp(90f, 180f, Vector3.Angle(character.data.climbNormal, Vector3.up));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetRequestedPostition() => character.data.climbPos + character.data.climbNormal * 0.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public RaycastHit SampleWall(Vector3 samplePos)
    {
        Physics.Raycast(samplePos + character.data.climbNormal, -character.data.climbNormal, out RaycastHit hit, 2f);
        return hit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 HandlePos() => character.data.climbPos;
}

/// <summary>Hanging on a jungle vine.</summary>
public class CharacterVineClimbing : MonoBehaviourPun
{
    public Character character;
    public float vinePercent;

    private void Awake() => character = GetComponent<Character>();

    private void FixedUpdate()
    {
        if (character != null && character.data.isVineClimbing) Climbing();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Climbing()
    {
        var vine = character.data.heldVine;
        if (vine == null) { character.data.isVineClimbing = false; return; }
        vinePercent = Mathf.Clamp01(vinePercent + vine.GetVineVel(character.data.avarageVelocity, vinePercent) * Time.fixedDeltaTime * 0.05f);
        character.AddForce(Vector3.down * 2f);
    }

    [PunRPC]
    public void GrabVineRpc(PhotonView vineView, int segmentIndex)
    {
        character.data.heldVine = vineView != null ? vineView.GetComponent<JungleVine>() : null;
        character.data.isVineClimbing = character.data.heldVine != null;
    }
}

/// <summary>The status bars (injury, hunger, cold, …) and the afflictions on a character.</summary>
public class CharacterAfflictions : MonoBehaviourPun
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot, Thorns, Spores, Web }

    public Character character;
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
    public List<Affliction> afflictionList = new List<Affliction>();
    public bool isStruggling;

    public float statusSum
    {
        get
        {
            float sum = 0f;
            foreach (var s in currentStatuses) sum += s;
            return sum;
        }
    }

    private void Awake() => character = GetComponent<Character>();

    private void Update()
    {
        UpdateWeight();
        for (int i = afflictionList.Count - 1; i >= 0; i--)
        {
            var a = afflictionList[i];
            a.timeElapsed += Time.deltaTime;
            if (a.totalTime > 0f && a.timeElapsed >= a.totalTime) { a.OnRemoved(); afflictionList.RemoveAt(i); }
            else a.UpdateEffect();
        }
    }

    /// <summary>The weight bar from what the character carries.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWeight()
    {
        float weight = 0f;
        var player = character != null ? character.player : null;
        if (player != null)
            foreach (var slot in player.itemSlots)
                if (slot != null && !slot.IsEmpty() && slot.prefab != null) weight += slot.prefab.carryWeight * 0.025f;
        SetStatus(STATUSTYPE.Weight, weight);
    }

    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];

    public void SetStatus(STATUSTYPE statusType, float amount) => currentStatuses[(int)statusType] = Mathf.Clamp01(amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool playEffects = true, bool notify = true, bool ignoreImmunity = false, bool fromLocal = false)
    {
        if (amount <= 0f) return false;
        if (character != null && character.data.isInvincible && statusType != STATUSTYPE.Weight) return false;
        SetStatus(statusType, GetCurrentStatus(statusType) + amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubtractStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool decreasedNaturally = false)
        => SetStatus(statusType, GetCurrentStatus(statusType) - Mathf.Abs(amount));

    public void AdjustStatus(STATUSTYPE statusType, float amount, bool fromRPC = false)
    {
        if (amount >= 0f) AddStatus(statusType, amount, fromRPC);
        else SubtractStatus(statusType, -amount, fromRPC);
    }

    public void ClearAllStatus(bool excludeCurse = true)
    {
        for (int i = 0; i < currentStatuses.Length; i++)
            if (!excludeCurse || i != (int)STATUSTYPE.Curse) currentStatuses[i] = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddAffliction(Affliction affliction, bool fromRPC = false)
    {
        if (affliction == null) return false;
        affliction.character = character;
        afflictionList.Add(affliction);
        affliction.OnApplied();
        return true;
    }

    public void RemoveAffliction(Affliction affliction, bool fromRPC = false)
    {
        if (afflictionList.Remove(affliction)) affliction.OnRemoved();
    }

    public bool HasAfflictionType(Affliction.AfflictionType type, out Affliction affliction)
    {
        affliction = afflictionList.Find(a => a.GetAfflictionType() == type);
        return affliction != null;
    }
}

/// <summary>The player's input for a frame, sampled from the keyboard and mouse.</summary>
public class CharacterInput : MonoBehaviour
{
    public Character character;
    public Vector2 movementInput;
    public Vector2 lookInput;
    public bool jumpWasPressed, jumpIsPressed;
    public bool sprintIsPressed, sprintWasPressed;
    public bool crouchWasPressed, crouchIsPressed;
    public bool interactWasPressed, interactIsPressed, interactWasReleased;
    public bool sprintToggleIsPressed, sprintToggleWasPressed, crouchToggleWasPressed;
    public bool usePrimaryWasPressed, usePrimaryIsPressed, usePrimaryWasReleased;
    public bool useSecondaryWasPressed, useSecondaryIsPressed, useSecondaryWasReleased;
    public bool dropWasPressed, dropIsPressed, dropWasReleased;
    public bool emoteIsPressed, pingWasPressed, pauseWasPressed;
    public bool spectateLeftWasPressed, spectateRightWasPressed;
    public float scrollInput;
    public int hotbarKeyHeld;
    public bool scrollForwardWasPressed, scrollBackwardWasPressed;

    private void Awake() => character = GetComponent<Character>();

    private void Update()
    {
        if (character != null && character.IsLocal) Sample(false);
    }

    /// <summary>Reads this frame's input; with nothing pressed everything stays off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample(bool playerMovementActive)
    {
        ResetInput();
        hotbarKeyHeld = 0;
        for (int i = 1; i <= 9; i++)
        {
            if (HotbarKeyIsPressed(i)) hotbarKeyHeld = i;
            if (HotbarKeyWasPressed(i) && character != null && character.refs.items != null)
                character.refs.items.EquipSlot(Optionable<byte>.Some((byte)(i - 1)));
        }
    }

    public void ResetInput()
    {
        movementInput = lookInput = Vector2.zero;
        jumpWasPressed = jumpIsPressed = sprintIsPressed = sprintWasPressed = crouchWasPressed = crouchIsPressed = false;
        sprintToggleIsPressed = sprintToggleWasPressed = crouchToggleWasPressed = false;
        interactWasPressed = interactIsPressed = interactWasReleased = false;
        usePrimaryWasPressed = usePrimaryIsPressed = usePrimaryWasReleased = false;
        useSecondaryWasPressed = useSecondaryIsPressed = useSecondaryWasReleased = false;
        dropWasPressed = dropIsPressed = dropWasReleased = false;
        emoteIsPressed = pingWasPressed = pauseWasPressed = false;
        spectateLeftWasPressed = spectateRightWasPressed = false;
        scrollInput = 0f;
        scrollForwardWasPressed = scrollBackwardWasPressed = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HotbarKeyWasPressed(int index) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HotbarKeyIsPressed(int index) => false;
}

/// <summary>The items a character holds: equipping a slot, dropping, the climbing spike, the parasol.</summary>
public class CharacterItems : MonoBehaviourPun
{
    public Character character;
    public Optionable<byte> currentSelectedSlot;
    public float timeSinceLastDrop;
    public RaycastHit climbingSpikeHit;

    private void Awake() => character = GetComponent<Character>();

    private void Update() => timeSinceLastDrop += Time.deltaTime;

    /// <summary>Holds the item of a slot (None puts the held item away).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipSlot(Optionable<byte> slotID)
    {
        currentSelectedSlot = slotID;
        if (character.data.currentItem != null)
        {
            Destroy(character.data.currentItem.gameObject);
            character.data.currentItem = null;
        }
        var player = character.player;
        if (!slotID.IsSome || player == null) return;
        var slot = player.GetItemSlot(slotID.Value);
        if (slot == null || slot.IsEmpty() || slot.prefab == null) return;
        var item = Item.Spawn(slot.prefab, character.Center + character.data.lookDirection_Flat * 0.5f, Quaternion.identity);
        item.data = slot.data;
        item.SetState(ItemState.Held, character);
        character.data.currentItem = item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropAllItems(bool includeBackpack)
    {
        var player = character.player;
        if (player == null) return;
        for (byte i = 0; i < player.itemSlots.Length; i++)
            if (!player.itemSlots[i].IsEmpty()) DoDropping(i);
        if (includeBackpack && !player.backpackSlot.IsEmpty()) DoDropping(player.backpackSlot.itemSlotID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoDropping(byte slot)
    {
        photonView.RPC(nameof(DropItemRpc), RpcTarget.All, 0f, slot, character.Center + Vector3.up, Vector3.zero, Quaternion.identity);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItemRpc(float throwCharge, byte slotID, Vector3 spawnPos, Vector3 velocity, Quaternion rotation)
    {
        var player = character.player;
        if (player == null) return;
        var slot = player.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        if (PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode)
        {
            var item = Item.Spawn(slot.prefab, spawnPos, rotation);
            item.data = slot.data;
            item.SetState(ItemState.Ground, null);
        }
        if (currentSelectedSlot.IsSome && currentSelectedSlot.Value == slotID) EquipSlot(Optionable<byte>.None);
        slot.EmptyOut();
    }

    [PunRPC]
    public void DestroyHeldItemRpc()
    {
        if (character.data.currentItem == null) return;
        var player = character.player;
        if (player != null && currentSelectedSlot.IsSome) player.GetItemSlot(currentSelectedSlot.Value)?.EmptyOut();
        Destroy(character.data.currentItem.gameObject);
        character.data.currentItem = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InstantiateClimbingSpikePreview() { }

    /// <summary>Looks for a wall in front to hammer a climbing spike into.</summary>
    public bool RaycastClimbingSpikeStart()
    {
        return Physics.Raycast(character.Head, character.data.lookDirection, out climbingSpikeHit, 2.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HammerClimbingSpike(RaycastHit hit) => character.data.climbingSpikeCount++;

    /// <summary>Drag of a held parasol on the whole body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddParasolDrag(float drag, float xzDrag, float factor)
    {
        if (character.refs.ragdoll == null) return;
        foreach (var part in character.refs.ragdoll.partList)
            if (part != null) part.ParasolDrag(drag * factor, xzDrag * factor, false);
    }
}

/// <summary>The character's body parts as a ragdoll.</summary>
public class CharacterRagdoll : MonoBehaviour
{
    public Character character;
    public List<Bodypart> partList = new List<Bodypart>();
    public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>();

    private void Awake()
    {
        character = GetComponent<Character>();
        partList.Clear();
        partList.AddRange(GetComponentsInChildren<Bodypart>(true));
        foreach (var part in partList) partDict[part.partType] = part;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (character == null) return;
        foreach (var part in partList)
            if (part != null && part.Rig != null && !part.Rig.isKinematic && character.data.currentRagdollControll > 0f)
                part.Rig.linearVelocity = Vector3.Lerp(part.Rig.linearVelocity, character.data.avarageVelocity, 0.1f);
    }

    public void MoveAllRigsInDirection(Vector3 delta)
    {
        foreach (var part in partList)
            if (part != null) part.transform.position += delta;
    }

    /// <summary>The character a collider belongs to (one of its body parts).</summary>
    public static bool TryGetCharacterFromCollider(Collider collider, out Character character)
    {
        character = collider != null ? collider.GetComponentInParent<Character>() : null;
        return character != null;
    }

    public void HaltBodyVelocity()
    {
        foreach (var part in partList)
            if (part != null && part.Rig != null) part.Rig.linearVelocity = Vector3.zero;
    }
}

/// <summary>Balloons tied to a character lift it.</summary>
public class CharacterBalloons : MonoBehaviourPun
{
    public Character character;
    public List<TiedBalloon> tiedBalloons = new List<TiedBalloon>();
    public float balloonFloatMultiplier = 1f;
    public Material[] balloonColors = Array.Empty<Material>();
    public float balloonFloatAmount = 0.25f;
    public float lowGravFloatAmount = 0.1f;
    public float extraFloatUpwardMultiplier = 0.5f;
    public float balloonJumpAmount = 0.25f;
    public float lowGravJumpAmount = 0.2f;
    public bool parachuteOpen;

    public int currentBalloonCount => tiedBalloons.Count;

    public void SetParachute(bool open) => parachuteOpen = open;

    public int heldBalloonCount => tiedBalloons.Count;

    private void Awake() => character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        tiedBalloons.RemoveAll(b => b == null);
        if (tiedBalloons.Count == 0 || character == null) return;
        character.AddForce(Vector3.up * (tiedBalloons.Count * 3f * balloonFloatMultiplier));
    }

    public void TieNewBalloon(int colorIndex)
    {
        var go = new GameObject("TiedBalloon");
        go.AddComponent<PhotonView>();
        var balloon = go.AddComponent<TiedBalloon>();
        balloon.RPC_Init(character.photonView.ViewID, 2f, colorIndex);
    }
}

/// <summary>The look of a character (colour, outfit).</summary>
public class CharacterCustomization : MonoBehaviourPun
{
    public Character character;
    public static readonly int SkinColor = Shader.PropertyToID("_SkinColor");

    public CustomizationRefs refs;
    public int skinIndex;
    public bool ignorePlayerCosmetics;
    public bool isHuman = true;
    public Photon.Realtime.Player overridePhotonPlayer;

    public Character _character => character;

    /// <summary>Applies a player's chosen look.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDataChange(PersistentPlayerData playerData)
    {
        if (ignorePlayerCosmetics || playerData == null) return;
        skinIndex = playerData.customizationData.currentSkin;
        var color = PlayerColor;
        foreach (var r in refs.PlayerRenderers)
            if (r != null) r.material.SetColor(SkinColor, color);
    }

    /// <summary>Back to a plain human look (after being a zombie).</summary>
    public void BecomeHuman() => isHuman = true;

    public Color PlayerColor
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            var d = character != null && character.player != null ? character.player.customizationData : null;
            return CharacterCustomizationData.Palette[(d?.currentSkin ?? skinIndex) % CharacterCustomizationData.Palette.Length];
        }
    }

    private void Awake()
    {
        character = GetComponent<Character>();
        if (refs == null) refs = GetComponent<CustomizationRefs>() ?? gameObject.AddComponent<CustomizationRefs>();
    }
}

/// <summary>The renderers that customization colours (on a character or a cutscene scout).</summary>
public class CustomizationRefs : MonoBehaviour
{
    public Renderer mainRenderer;
    public Renderer mouthRenderer;
    public Renderer[] PlayerRenderers = Array.Empty<Renderer>();
    public Renderer[] EyeRenderers = Array.Empty<Renderer>();
}

/// <summary>What a player chose for their look.</summary>
[Serializable]
public class CharacterCustomizationData
{
    public static readonly Color[] Palette =
    {
        new Color(0.9f, 0.3f, 0.2f), new Color(0.2f, 0.5f, 0.9f), new Color(0.3f, 0.8f, 0.3f), new Color(0.95f, 0.8f, 0.2f),
        new Color(0.7f, 0.3f, 0.8f), new Color(0.95f, 0.5f, 0.1f), new Color(0.2f, 0.8f, 0.8f), new Color(0.9f, 0.5f, 0.7f),
    };

    public int currentSkin;
    public int currentAccessory;
    public int currentEyes;
    public int currentMouth;
    public int currentOutfit;
    public int currentHat;
}

/// <summary>Grabbing and helping other characters; the kick.</summary>
public class CharacterGrabbing : MonoBehaviourPun
{
    public Character character;
    public Character grabbedCharacter;
    public ParticleSystem kickParticle;

    private void Awake() => character = GetComponent<Character>();

    /// <summary>Reaching out pulls up a friend who hangs below and can be helped.</summary>
    private void FixedUpdate()
    {
        if (character == null || !character.IsLocal || character.input == null || !character.input.interactIsPressed) { grabbedCharacter = null; return; }
        var pullTarget = character.Center + character.data.lookDirection * 1.5f;
        grabbedCharacter = null;
        foreach (var other in Character.AllCharacters)
            if (other != null && other != character && TargetCanBeHelped(other, pullTarget)) { grabbedCharacter = other; break; }
        if (grabbedCharacter != null) grabbedCharacter.AddForce((pullTarget - grabbedCharacter.Center) * 5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TargetCanBeHelped(Character target, Vector3 pullTarget)
    {
        return target != null && target != character && !target.data.dead && Vector3.Distance(target.Center, pullTarget) < 4f;
    }

    /// <summary>The kick: a cast in front of the character that hits others.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KickCast()
    {
        foreach (var other in Character.AllCharacters)
        {
            if (other == null || other == character) continue;
            if (Vector3.Distance(other.Center, character.Center + character.data.lookDirection_Flat) < 1f)
                other.photonView.RPC("RPCA_Fall", RpcTarget.All, 1f);
        }
    }

    public void Kick() => StartCoroutine(KickRoutine());

    private IEnumerator KickRoutine()
    {
        character.data.isKicking = true;
        yield return new WaitForSeconds(0.2f);
        KickCast();
        yield return new WaitForSeconds(0.3f);
        character.data.isKicking = false;
    }

    [PunRPC]
    public void RPCA_KickImpact(Vector3 impact) { }
}

/// <summary>The backpack on a character's back and the rocket backpack.</summary>
public class CharacterBackpackHandler : MonoBehaviourPun
{
    public Character character;
    public float rocketFuse;
    public bool rocketLit;
    public BackpackOnBackVisuals activeBackpackVisuals;
    public JetpackItem jetpack;

    private void Awake() => character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LightRocket(float fuseTime)
    {
        rocketLit = true;
        rocketFuse = fuseTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (!rocketLit) return;
        rocketFuse -= Time.deltaTime;
        if (rocketFuse > 0f) return;
        rocketLit = false;
        if (character != null && character.refs.movement != null) character.refs.movement.RocketExplodeRPC();
    }
}

/// <summary>Sends the character's state to the others and smooths theirs.</summary>
public class CharacterSyncer : MonoBehaviourPun
{
    public Character character;
    public Vector3 lastReceivedPosition;
    public Vector3 tPos;

    public Character m_character => character;

    private void Awake() => character = GetComponent<Character>();

    private void Update()
    {
        if (character != null && !character.IsLocal) InterpolateRigPositions();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InterpolateRigPositions()
    {
        if (lastReceivedPosition == Vector3.zero) return;
        tPos = lastReceivedPosition;
        transform.position = Vector3.Lerp(transform.position, tPos, 0.5f);
    }
}

/// <summary>The character's record of the run: heights reached over time.</summary>
public class CharacterStats : MonoBehaviour
{
    public Character character;
    public List<float> heightRecords = new List<float>();
    public bool won;
    public float heightInMeters;
    public float recordEvery = 5f;
    float _sinceRecord;

    private void Awake() => character = GetComponent<Character>();

    private void Update()
    {
        if (character != null) heightInMeters = UnitsToMeters(character.Center.y);
        _sinceRecord += Time.deltaTime;
        if (_sinceRecord < recordEvery) return;
        _sinceRecord = 0f;
        Record(false);
    }

    /// <summary>Height in units to metres: the summit (1200 units) is 8000 m.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float UnitsToMeters(float units) => units / 1200f * 8000f;

    /// <summary>Records the current height (as a share of the summit's 1200 units).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Record(bool useOverridePosition, float overrideHeight = 0f)
    {
        if (character == null) return;
        float h = useOverridePosition ? overrideHeight : character.Center.y;
        heightRecords.Add(Mathf.Clamp01(h / 1200f));
    }
}

/// <summary>The animator driving the character's pose.</summary>
public class CharacterAnimations : MonoBehaviourPun
{
    public Character character;
    public float lookAngle;
    public int AN_VELOCITY_Y = 0x56454C59;
    public int AN_LOOK_Y = 0x4C4F4F4B;
    public Transform lookRef;

    private void Awake() => character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (character == null) return;
        lookAngle = Vector3.SignedAngle(Vector3.forward, character.data.lookDirection_Flat, Vector3.up);
    }

    public void Backflip() => StartCoroutine(BackflipRoutine());

    private IEnumerator BackflipRoutine()
    {
        character.AddForce(Vector3.up * 10f);
        yield return new WaitForSeconds(0.5f);
    }
}

/// <summary>What others can do with this character (carry, revive).</summary>
public class CharacterInteractible : MonoBehaviour, IInteractibleConstant
{
    public Character character;

    public bool holdOnFinish => false;

    private void Awake() => character = GetComponent<Character>();

    public bool IsInteractible(Character interactor) => character != null && character.data.fullyPassedOut && interactor != character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPrimaryInteractible(Character interactor) => IsInteractible(interactor) && CanBeCarried();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSecondaryInteractible(Character interactor) => character != null && character.data.dead && IsCannibal(interactor);

    public bool CanBeCarried() => character != null && !character.data.dead && character.data.carrier == null;

    public bool CarriedByLocalCharacter() => character != null && character.data.carrier != null && character.data.carrier == Character.localCharacter;

    public bool IsCannibal() => IsCannibal(Character.localCharacter);

    bool IsCannibal(Character interactor) => interactor != null && interactor.refs.afflictions != null
        && interactor.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger) > 0.9f;

    /// <summary>Another character eats this one (the hunger of the eater goes).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetEaten(Character eater)
    {
        if (eater == null) return;
        eater.refs.afflictions?.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, 1f);
        if (character != null && character.photonView != null) character.photonView.RPC("RPCA_Die", RpcTarget.All);
    }
    public bool IsConstantlyInteractable(Character interactor) => IsInteractible(interactor);
    public float GetInteractTime(Character interactor) => 1f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor) { }
    public void Interact_CastFinished(Character interactor) { }
    public void CancelCast(Character interactor) { }
    public void ReleaseInteract(Character interactor) { }
    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => character != null ? character.Center : transform.position;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => "CARRY";
    public string GetName() => character != null ? character.characterName : "";
}
