// Stand-in for how the game puts players into a scene: CharacterSpawner (the host spawns its own
// character and tells each other player where to spawn; late joiners spawn at the base camp) and the
// network prefab pool that builds the character and player objects (a root with the character's
// parts and one child per body part; no art).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>Builds the game's network objects by prefab name; other names go to the default pool.</summary>
public class GamePrefabPool : IPunPrefabPool
{
    public const string CharacterPrefab = "Character";
    public const string PlayerPrefab = "Player";

    readonly IPunPrefabPool _fallback;

    public GamePrefabPool(IPunPrefabPool fallback) { _fallback = fallback ?? new DefaultPool(); }

    public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
    {
        switch (prefabId)
        {
            case CharacterPrefab: return BuildCharacter(position, rotation);
            case PlayerPrefab: return BuildPlayer();
            default: return _fallback.Instantiate(prefabId, position, rotation);
        }
    }

    public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);

    /// <summary>Makes a prefab available to PhotonNetwork.Instantiate under a name (items, props).</summary>
    public static void RegisterPrefab(string prefabId, GameObject prefab)
    {
        var pool = PhotonNetwork.PrefabPool is GamePrefabPool game ? game._fallback : PhotonNetwork.PrefabPool;
        if (pool is DefaultPool defaults) defaults.Register(prefabId, prefab);
    }

    /// <summary>An inactive character: the parts on the root, a child with a rigidbody per body part.</summary>
    public static GameObject BuildCharacter(Vector3 position, Quaternion rotation)
    {
        var go = new GameObject(CharacterPrefab);
        go.SetActive(false);
        go.transform.SetPositionAndRotation(position, rotation);
        go.AddComponent<PhotonView>();
        foreach (BodypartType type in Enum.GetValues(typeof(BodypartType)))
        {
            var partGo = new GameObject(type.ToString());
            partGo.transform.SetParent(go.transform, false);
            partGo.transform.localPosition = PartOffset(type);
            partGo.AddComponent<Rigidbody>();
            partGo.AddComponent<Bodypart>().partType = type;
        }
        go.AddComponent<CharacterData>();
        go.AddComponent<CharacterInput>();
        go.AddComponent<CharacterMovement>();
        go.AddComponent<CharacterClimbing>();
        go.AddComponent<CharacterVineClimbing>();
        go.AddComponent<CharacterAfflictions>();
        go.AddComponent<CharacterItems>();
        go.AddComponent<CharacterRagdoll>();
        go.AddComponent<CharacterBalloons>();
        go.AddComponent<CharacterCustomization>();
        go.AddComponent<CharacterGrabbing>();
        go.AddComponent<CharacterBackpackHandler>();
        go.AddComponent<CharacterSyncer>();
        go.AddComponent<CharacterStats>();
        go.AddComponent<CharacterAnimations>();
        go.AddComponent<CharacterInteractible>();
        go.AddComponent<Character>();
        return go;
    }

    static Vector3 PartOffset(BodypartType type)
    {
        switch (type)
        {
            case BodypartType.Head: return new Vector3(0f, 0.8f, 0f);
            case BodypartType.Torso: return new Vector3(0f, 0.5f, 0f);
            case BodypartType.Mid: return new Vector3(0f, 0.25f, 0f);
            case BodypartType.Foot_L: return new Vector3(-0.15f, -0.9f, 0f);
            case BodypartType.Foot_R: return new Vector3(0.15f, -0.9f, 0f);
            case BodypartType.Hand_L: return new Vector3(-0.5f, 0.2f, 0f);
            case BodypartType.Hand_R: return new Vector3(0.5f, 0.2f, 0f);
            default: return Vector3.zero;
        }
    }

    /// <summary>An inactive player object (inventory).</summary>
    public static GameObject BuildPlayer()
    {
        var go = new GameObject(PlayerPrefab);
        go.SetActive(false);
        go.AddComponent<PhotonView>();
        go.AddComponent<Player>();
        return go;
    }
}

/// <summary>Spawns the players' characters in a scene.</summary>
public class CharacterSpawner : MonoBehaviourPun
{
    public bool hasSpawnedHost;
    readonly HashSet<int> _asked = new HashSet<int>();
    float _sinceAsked;

    private void Start() => StartCoroutine(StartRoutine());

    private IEnumerator StartRoutine()
    {
        // On a level the map must be initialized first (the mod may hold it while it builds).
        while (MapHandler.Instance != null && !MapHandler.ExistsAndInitialized) yield return null;
        if (PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode) SpawnHostCharacter();
    }

    private void Update()
    {
        if (!hasSpawnedHost || !(PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode)) return;
        _sinceAsked += Time.deltaTime;
        HostUpdate();

        // Every 2 s: each player in the room without a character is told where to spawn.
        void HostUpdate()
        {
            if (_sinceAsked < 2f || PhotonNetwork.CurrentRoom == null) return;
            _sinceAsked = 0f;
            foreach (var player in PhotonNetwork.PlayerListOthers)
            {
                if (PlayerHandler.GetPlayerCharacter(player) != null) { _asked.Remove(player.ActorNumber); continue; }
                if (ReconnectData.TryGet(player.UserId, out var kept) && kept.isValid)
                {
                    photonView.RPC(nameof(RPC_ReconnectingPlayerSpawn), player, kept.position, kept.dead, (int)kept.mapSegment);
                    _asked.Add(player.ActorNumber);
                    continue;
                }
                if (GameHandler.PlayersHaveLeftShore)
                {
                    int segment = MapHandler.BaseCampScoutStatue != null ? (int)MapHandler.BaseCampScoutStatue.SegmentNumber : 0;
                    StartCoroutine(LateConnectRoutine(player, segment));
                }
                else
                {
                    var point = SpawnPoint.GetSpawnPoint(player.ActorNumber);
                    photonView.RPC(nameof(RPC_NewPlayerSpawn), player, point != null ? point.transform.position : Vector3.zero, 0);
                }
                _asked.Add(player.ActorNumber);
            }
        }
    }

    /// <summary>The master spawns its own character at its spawn point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnHostCharacter()
    {
        if (hasSpawnedHost) return;
        hasSpawnedHost = true;
        var point = SpawnPoint.GetSpawnPoint(PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 1);
        SpawnLocalCharacter(point != null ? point.transform.position : Vector3.up, point != null && point.startPassedOut);
    }

    /// <summary>Makes the local player's Player (once) and character at a position.</summary>
    public Character SpawnLocalCharacter(Vector3 position, bool passedOut = false)
    {
        if (Character.localCharacter != null) return Character.localCharacter;
        if (Player.localPlayer == null) PhotonNetwork.Instantiate(GamePrefabPool.PlayerPrefab, Vector3.zero, Quaternion.identity);
        var go = PhotonNetwork.Instantiate(GamePrefabPool.CharacterPrefab, position, Quaternion.identity);
        var character = go != null ? go.GetComponent<Character>() : null;
        if (character == null) return null;
        character.player = Player.localPlayer;
        if (Player.localPlayer != null) Player.localPlayer.character = character;
        if (PhotonNetwork.LocalPlayer != null && !string.IsNullOrEmpty(PhotonNetwork.LocalPlayer.NickName))
            character.characterName = PhotonNetwork.LocalPlayer.NickName;
        if (passedOut) character.PassOutInstantly();
        return character;
    }

    /// <summary>A guest is told by the master where to spawn.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_NewPlayerSpawn(Vector3 spawnPosition, int segment)
    {
        MapHandler.Instance?.SetSegmentOnSpawn((Segment)segment);
        SpawnLocalCharacter(spawnPosition);
    }

    /// <summary>A player who was here before comes back where they were (or dead).</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ReconnectingPlayerSpawn(Vector3 position, bool dead, int segment)
    {
        StartCoroutine(ReconnectRoutine(position, dead, segment));
    }

    private IEnumerator ReconnectRoutine(Vector3 position, bool dead, int segment)
    {
        yield return null;
        ReconnectingPlayerSpawn(position, dead, segment);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReconnectingPlayerSpawn(Vector3 position, bool dead, int segment)
    {
        if (MapHandler.Instance != null && segment != MapHandler.Instance.currentSegment)
            MapHandler.Instance.GoToSegment((Segment)segment);
        var character = SpawnLocalCharacter(position);
        if (dead && character != null) KillImmediately(character);
    }

    /// <summary>A late joiner after the others left the shore: at the base camp's statue, dead until revived.</summary>
    private IEnumerator LateConnectRoutine(Photon.Realtime.Player player, int segment)
    {
        yield return null;
        var spawn = MapHandler.CurrentBaseCampSpawnPoint;
        photonView.RPC(nameof(RPC_SpawnDeadAtBaseCamp), player, spawn != null ? spawn.position : Vector3.zero, segment);
    }

    [PunRPC]
    private void RPC_SpawnDeadAtBaseCamp(Vector3 position, int segment)
    {
        if (MapHandler.Instance != null && segment != MapHandler.Instance.currentSegment)
            MapHandler.Instance.GoToSegment((Segment)segment);
        SpawnDeadAtBaseCamp(position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnDeadAtBaseCamp(Vector3 position)
    {
        var character = SpawnLocalCharacter(position);
        if (character != null) StartCoroutine(ReviveBeforeSpawn(character));
    }

    private IEnumerator ReviveBeforeSpawn(Character character)
    {
        yield return null;
        KillImmediately(character);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void KillImmediately(Character character)
    {
        if (character != null && character.photonView != null) character.photonView.RPC("RPCA_Die", RpcTarget.All);
    }
}
