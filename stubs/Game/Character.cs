// Stand-in for the game's Character: the player figure with its data (alive, dead, climbing,
// stamina, look direction …), its references to the parts (movement, climbing, afflictions, items,
// ragdoll and body parts …) and its RPCs (death, revive, pass-out, warp) that go through its
// PhotonView. The figure has no art: a root object with the parts as components and one child object
// per body part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>The body parts of a character.</summary>
public enum BodypartType
{
    Hip, Mid, Torso, Head, Arm_L, Elbow_L, Hand_L, Arm_R, Elbow_R, Hand_R, Leg_L, Knee_L, Foot_L, Leg_R, Knee_R, Foot_R
}

/// <summary>One body part: its type and rigidbody.</summary>
public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public Rigidbody Rig;
    public Character character;
    Vector3 _restLocalPosition;
    Quaternion _restLocalRotation;

    private void Awake()
    {
        if (Rig == null) Rig = GetComponent<Rigidbody>();
        _restLocalPosition = transform.localPosition;
        _restLocalRotation = transform.localRotation;
        if (character == null) character = GetComponentInParent<Character>();
    }

    public void AddForce(Vector3 force, ForceMode mode) { if (Rig != null) Rig.AddForce(force, mode); }

    /// <summary>Back to the part's rest pose under the character.</summary>
    public void ResetTransform()
    {
        transform.localPosition = _restLocalPosition;
        transform.localRotation = _restLocalRotation;
        if (Rig != null) Rig.linearVelocity = Vector3.zero;
    }

    /// <summary>The parasol's drag on this part's velocity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ParasolDrag(float drag, float xzDrag, bool ignoreRagdoll)
    {
        if (Rig == null) return;
        var v = Rig.linearVelocity;
        if (v.y < 0f) v.y *= 1f - drag * Time.fixedDeltaTime;
        v.x *= 1f - xzDrag * Time.fixedDeltaTime;
        v.z *= 1f - xzDrag * Time.fixedDeltaTime;
        Rig.linearVelocity = v;
    }
}

/// <summary>What a character knows about itself each frame.</summary>
public class CharacterData : MonoBehaviour
{
    public float lightLevel = 1f;
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool fullyConscious = true;
    public bool zombified;
    public bool isGrounded = true;
    public bool isJumping;
    public bool isClimbing;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public bool isKicking;
    public bool isInvincible;
    public bool isInFog;
    public bool isScoutmaster;
    public bool isSprinting;
    public bool isCrouching;
    public bool isReaching;
    public float sinceGrounded;
    public float sinceJump;
    public float sinceUnstuck;
    public float sincePressReach;
    public float sinceDied;
    public float fallSeconds;
    public float passOutValue;
    public float currentStamina = 1f;
    public float extraStamina;
    public float staminaDelta;
    public float targetHipHeight = 1f;
    public float currentRagdollControll = 1f;
    public float lowGravAmount;
    public int climbingSpikeCount;
    public bool hasClimbedSinceGrounded;
    public bool staticClimbCost;
    public float outOfStaminaClimbingFor;
    public float sinceClimbHandle;
    public float sinceClimbJump;
    public float sinceGrabFriend;
    public float sinceStartClimb;
    public float slippy;
    public float staminaMod = 1f;
    public ClimbModifierSurface climbMod;
    public List<int> checkpointFlags = new List<int>();
    public Vector3 lookDirection = Vector3.forward;
    public Vector3 lookDirection_Flat = Vector3.forward;
    public Vector3 lookDirection_Right = Vector3.right;
    public Vector3 lookDirection_Up = Vector3.up;
    public Vector2 lookValues;
    public Vector3 avarageVelocity;
    public Vector3 groundPos;
    public Vector3 groundNormal = Vector3.up;
    public Vector3 climbPos;
    public Vector3 climbNormal;
    public RaycastHit climbHit;
    public Item currentItem;
    public ClimbHandle currentClimbHandle;
    public JungleVine heldVine;
    public Rope heldRope;
    public Character carriedPlayer;
    public Character carrier;

    public bool isClimbingAnything => isClimbing || isRopeClimbing || isVineClimbing;

    /// <summary>Forgets the checkpoints (campfires) this character passed.</summary>
    public void DestroyCheckpointFlags() => checkpointFlags.Clear();
}

/// <summary>The player figure.</summary>
public class Character : MonoBehaviourPun
{
    /// <summary>The parts of a character.</summary>
    [Serializable]
    public class CharacterRefs
    {
        public PhotonView view;
        public CharacterMovement movement;
        public CharacterClimbing climbing;
        public CharacterVineClimbing vineClimbing;
        public CharacterAfflictions afflictions;
        public CharacterItems items;
        public CharacterRagdoll ragdoll;
        public CharacterBalloons balloons;
        public CharacterCustomization customization;
        public CharacterGrabbing grabbing;
        public CharacterBackpackHandler backpackHandler;
        public CharacterSyncer syncer;
        public CharacterStats stats;
        public CharacterAnimations animations;
        public CharacterInteractible interactible;
        public Animator animator;
        public Transform animationLookTransform;
        public Bodypart hip;
        public Bodypart head;
        public Renderer[] PlayerRenderers = Array.Empty<Renderer>();
        public Renderer[] EyeRenderers = Array.Empty<Renderer>();
    }

    public static Character localCharacter;
    public static Character observedCharacter;
    public static readonly List<Character> AllCharacters = new List<Character>();
    public static readonly List<Character> AllBotCharacters = new List<Character>();
    public static bool forceWin;

    public CharacterData data;
    public PhotonView view;
    public bool gameOver;
    public bool infiniteStam;
    public float timeLastWarped;
    public float stuckFor;
    public CharacterRefs refs = new CharacterRefs();
    public CharacterInput input;
    public Player player;
    public string characterName = "Scout";
    public bool isBot;
    public bool isZombie;
    public bool warping;
    public bool inAirport;
    public Photon.Realtime.Player overridePhotonPlayer;

    public bool IsLocal => photonView != null && photonView.IsMine && !isBot;

    public Vector3 Center => refs.hip != null ? refs.hip.transform.position : transform.position;

    public Vector3 Head => refs.head != null ? refs.head.transform.position : transform.position + Vector3.up * 0.8f;

    public Vector3 HipPos() => Center;

    public Vector3 TorsoPos() => GetBodypart(BodypartType.Torso) is Bodypart b && b != null ? b.transform.position : Center;

    public bool IsPlayerControlled => !isBot && !isZombie;

    public bool OutOfStamina() => GetTotalStamina() <= 0.005f;

    /// <summary>Whether this character takes input now (alive, conscious, no menu).</summary>
    public bool CanDoInput() => !data.dead && !data.fullyPassedOut && !(GUIManager.instance != null && GUIManager.instance.pauseMenuOpen);

    public void ClampSinceGrounded(float max) => data.sinceGrounded = Mathf.Min(data.sinceGrounded, max);

    public bool IsStuck() => stuckFor > 1f;

    public void UnStick()
    {
        stuckFor = 0f;
        data.sinceUnstuck = 0f;
        WarpPlayer(Center + Vector3.up * 0.5f, false);
    }

    /// <summary>Called when a climb starts.</summary>
    public void OnStartClimb()
    {
        data.sinceStartClimb = 0f;
        data.hasClimbedSinceGrounded = true;
    }

    private void Awake()
    {
        if (data == null) data = GetComponent<CharacterData>() ?? gameObject.AddComponent<CharacterData>();
        if (refs.view == null) refs.view = photonView;
        if (view == null) view = photonView;
        if (input == null) input = GetComponent<CharacterInput>();
        refs.movement ??= GetComponent<CharacterMovement>();
        refs.climbing ??= GetComponent<CharacterClimbing>();
        refs.vineClimbing ??= GetComponent<CharacterVineClimbing>();
        refs.afflictions ??= GetComponent<CharacterAfflictions>();
        refs.items ??= GetComponent<CharacterItems>();
        refs.ragdoll ??= GetComponent<CharacterRagdoll>();
        refs.balloons ??= GetComponent<CharacterBalloons>();
        refs.customization ??= GetComponent<CharacterCustomization>();
        refs.grabbing ??= GetComponent<CharacterGrabbing>();
        refs.backpackHandler ??= GetComponent<CharacterBackpackHandler>();
        refs.syncer ??= GetComponent<CharacterSyncer>();
        refs.stats ??= GetComponent<CharacterStats>();
        refs.animations ??= GetComponent<CharacterAnimations>();
        refs.interactible ??= GetComponent<CharacterInteractible>();
        foreach (var part in GetComponentsInChildren<Bodypart>(true))
        {
            if (part.partType == BodypartType.Hip) refs.hip = part;
            if (part.partType == BodypartType.Head) refs.head = part;
        }
        if (!AllCharacters.Contains(this)) AllCharacters.Add(this);
        if (photonView != null && photonView.IsMine && !isBot) localCharacter = this;
        inAirport = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == GameFlow.AirportScene;
    }

    private void OnDestroy()
    {
        if (!IsLocal && !isBot && PhotonNetwork.IsMasterClient && photonView != null && photonView.Owner != null)
            ReconnectData.Remember(photonView.Owner.UserId, ReconnectData.CreateFromCharacter(this));
        AllCharacters.Remove(this);
        AllBotCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
        if (observedCharacter == this) observedCharacter = null;
    }

    private void Start()
    {
        if (observedCharacter == null && IsLocal) observedCharacter = this;
    }

    private void Update()
    {
        if (data.dead) data.sinceDied += Time.deltaTime;
        if (data.isGrounded) data.sinceGrounded = 0f; else data.sinceGrounded += Time.deltaTime;
        data.sinceJump += Time.deltaTime;
        data.sinceClimbHandle += Time.deltaTime;
        data.sinceClimbJump += Time.deltaTime;
        data.sinceGrabFriend += Time.deltaTime;
        data.sinceStartClimb += Time.deltaTime;
        if (data.isGrounded) data.hasClimbedSinceGrounded = false;
        if (infiniteStam) data.currentStamina = GetMaxStamina();
        data.sinceUnstuck += Time.deltaTime;
        data.sincePressReach += Time.deltaTime;
        if (data.fallSeconds > 0f)
        {
            data.fallSeconds = Mathf.Max(0f, data.fallSeconds - Time.deltaTime);
            data.currentRagdollControll = data.fallSeconds > 0f ? 0f : 1f;
        }
    }

    private void FixedUpdate() => UpdateVariablesFixed();

    /// <summary>Per physics step: look directions from the look values, the average velocity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVariablesFixed()
    {
        data.lookDirection = HelperFunctions.LookToDirection(data.lookValues, Vector3.forward);
        data.lookDirection_Flat = new Vector3(data.lookDirection.x, 0f, data.lookDirection.z).normalized;
        if (data.lookDirection_Flat == Vector3.zero) data.lookDirection_Flat = Vector3.forward;
        data.lookDirection_Right = Vector3.Cross(Vector3.up, data.lookDirection_Flat).normalized;
        data.lookDirection_Up = Vector3.Cross(data.lookDirection, data.lookDirection_Right).normalized;
        var hip = GetBodypartRig(BodypartType.Hip);
        if (hip != null) data.avarageVelocity = Vector3.Lerp(data.avarageVelocity, hip.linearVelocity, 0.1f);
    }

    public Bodypart GetBodypart(BodypartType type)
    {
        if (refs.ragdoll != null)
            foreach (var part in refs.ragdoll.partList)
                if (part != null && part.partType == type) return part;
        foreach (var part in GetComponentsInChildren<Bodypart>(true))
            if (part.partType == type) return part;
        return null;
    }

    public Rigidbody GetBodypartRig(BodypartType type) => GetBodypart(type)?.Rig;

    // ---- stamina ----

    public float GetMaxStamina() => Mathf.Max(0f, 1f - (refs.afflictions != null ? refs.afflictions.statusSum : 0f));

    public float GetTotalStamina() => data.currentStamina + data.extraStamina;

    public bool UseStamina(float usage, bool useBonusStamina = true, bool ignoreInfiniteStamina = false)
    {
        if (data.isInvincible && !ignoreInfiniteStamina) return true;
        if (useBonusStamina && data.extraStamina > 0f)
        {
            float fromExtra = Mathf.Min(data.extraStamina, usage);
            data.extraStamina -= fromExtra;
            usage -= fromExtra;
        }
        data.currentStamina = Mathf.Max(0f, data.currentStamina - usage);
        return data.currentStamina > 0f;
    }

    public void AddStamina(float add) => data.currentStamina = Mathf.Min(GetMaxStamina(), data.currentStamina + add);

    public void AddExtraStamina(float add) => data.extraStamina = Mathf.Clamp01(data.extraStamina + add);

    public void SetExtraStamina(float amt) => data.extraStamina = Mathf.Clamp01(amt);

    public void ClampStamina() => data.currentStamina = Mathf.Clamp(data.currentStamina, 0f, GetMaxStamina());

    // ---- forces ----

    public void AddForce(Vector3 force, float minRandomMultiplier = 1f, float maxRandomMultiplier = 1f)
    {
        float k = UnityEngine.Random.Range(minRandomMultiplier, maxRandomMultiplier);
        if (refs.ragdoll != null)
            foreach (var part in refs.ragdoll.partList)
                if (part != null && part.Rig != null) part.Rig.AddForce(force * k, ForceMode.Acceleration);
    }

    public void AddForceAtPosition(Vector3 force, Vector3 position, float radius)
    {
        if (refs.ragdoll == null) return;
        foreach (var part in refs.ragdoll.partList)
            if (part != null && part.Rig != null && Vector3.Distance(part.transform.position, position) <= radius)
                part.Rig.AddForce(force, ForceMode.Acceleration);
    }

    // ---- falling, passing out, death, revive ----

    public void Fall(float seconds, float screenShake = 0f)
    {
        if (photonView != null) photonView.RPC(nameof(RPCA_Fall), RpcTarget.All, seconds);
        else RPCA_Fall(seconds);
    }

    [PunRPC]
    public void RPCA_Fall(float seconds)
    {
        data.fallSeconds = Mathf.Max(data.fallSeconds, seconds);
        data.currentRagdollControll = 0f;
    }

    [PunRPC]
    public void RPCA_Fall(float seconds, float screenShake) => RPCA_Fall(seconds);

    public void PassOutInstantly()
    {
        if (photonView != null) photonView.RPC(nameof(RPCA_PassOut), RpcTarget.All);
        else RPCA_PassOut();
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_PassOut()
    {
        data.passedOut = true;
        data.fullyPassedOut = true;
        data.fullyConscious = false;
    }

    [PunRPC]
    public void RPCA_UnPassOut()
    {
        data.passedOut = false;
        data.fullyPassedOut = false;
        data.fullyConscious = true;
    }

    /// <summary>Death: drops the held item, marks the character dead and checks whether the run ended.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die()
    {
        if (data.dead) return;
        RPCA_SetDead();
        if (refs.items != null) refs.items.DropAllItems(true);
        CheckEndGame();
    }

    [PunRPC]
    public void RPCA_SetDead()
    {
        data.dead = true;
        data.sinceDied = 0f;
        data.passedOut = false;
        data.fullyPassedOut = false;
        data.fullyConscious = false;
    }

    /// <summary>Revives the character where it stands (or at the last spawn point).</summary>
    [PunRPC]
    public void ReviveCharacter(bool applyStatus = true)
    {
        RPCA_ReviveAtPosition(data.dead ? DeathRevivePosition() : Center, applyStatus, -1);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int segmentToRevive = -1)
    {
        data.dead = false;
        data.passedOut = false;
        data.fullyPassedOut = false;
        data.fullyConscious = true;
        data.currentStamina = 1f;
        if (applyStatus && refs.afflictions != null) refs.afflictions.ClearAllStatus(false);
        WarpPlayerRPC(position, true);
    }

    Vector3 DeathRevivePosition()
    {
        var spawn = MapHandler.CurrentBaseCampSpawnPoint;
        return spawn != null ? spawn.position : transform.position;
    }

    /// <summary>Where the dead are kept out of the way.</summary>
    public static Vector3 DeathPos() => new Vector3(0f, -1000f, 0f);

    public void WarpPlayer(Vector3 position, bool poof)
    {
        if (photonView != null) photonView.RPC(nameof(WarpPlayerRPC), RpcTarget.All, position, poof);
        else WarpPlayerRPC(position, poof);
    }

    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        warping = true;
        timeLastWarped = Time.time;
        var delta = position - Center;
        transform.position += delta;
        if (refs.ragdoll != null)
            foreach (var part in refs.ragdoll.partList)
                if (part != null && part.Rig != null) part.Rig.linearVelocity = Vector3.zero;
        warping = false;
    }

    /// <summary>Dies at once, without the fall (sent to everyone).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DieInstantly()
    {
        if (photonView != null) photonView.RPC(nameof(RPCA_Die), RpcTarget.All);
        else RPCA_Die();
    }

    /// <summary>A status that the character may not have here (logged, counted as injury).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddIllegalStatus(string illegalStatus, float amount)
    {
        Debug.LogWarning("[Character] illegal status " + illegalStatus + " " + amount);
        refs.afflictions?.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, amount);
    }

    /// <summary>Another player feeds this character the item with that view id.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetFedItemRPC(int itemPhotonID)
    {
        var view = PhotonView.Find(itemPhotonID);
        var item = view != null ? view.GetComponent<Item>() : null;
        if (item == null) return;
        foreach (var action in item.GetComponents<ItemAction>()) action.RunAction();
        item.Consume(photonView != null ? photonView.ViewID : -1);
    }

    // ---- end of the run ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckWinCondition(Character c) => c != null && !c.data.dead && MountainProgressHandler.Instance != null && MountainProgressHandler.Instance.IsAtPeak(c.Center);

    public static bool CheckAllDead()
    {
        foreach (var c in AllCharacters)
            if (c != null && !c.data.dead) return false;
        return AllCharacters.Count > 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckEndGame()
    {
        if (!PhotonNetwork.IsMasterClient && !PhotonNetwork.OfflineMode) return;
        if (CheckAllDead() && localCharacter != null && localCharacter.photonView != null)
            localCharacter.photonView.RPC(nameof(RPCEndGame), RpcTarget.All);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCEndGame() => EndGame();

    [PunRPC]
    public void RPCEndGame_ForceWin()
    {
        forceWin = true;
        EndGame();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndGame()
    {
        gameOver = true;
        if (GUIManager.instance != null && GUIManager.instance.endScreen != null) GUIManager.instance.endScreen.Open();
    }



}
