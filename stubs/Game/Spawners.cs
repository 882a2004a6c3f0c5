// Stand-in for the game's spawners: item spawners (Spawner: luggage and other spots that get items
// from a pool; SingleItemSpawner), the prop scatterers (PropSpawner with its constraints, modifiers
// and post-constraints, PSC_*/PSM_* kinds) and DecorSpawner. They place objects by rays against the
// scene's colliders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>Something that spawns items when its segment starts.</summary>
public interface ISpawner
{
    /// <summary>Spawns the items (the master only); the views of what it spawned, or null.</summary>
    List<PhotonView> TrySpawnItems();
}

/// <summary>Spawns items from a pool at its spots (luggage, berry bushes …).</summary>
public class Spawner : MonoBehaviourPun, ISpawner
{
    public List<Transform> spawnSpots = new List<Transform>();
    public List<GameObject> possibleItems = new List<GameObject>();
    public bool spawnOnStart;
    public bool canRepeatSpawns = true;
    public bool isKinematic;
    public float baseSpawnChance = 1f;
    [SerializeField] private bool _hasTriedToSpawn;

    private void Start()
    {
        if (spawnOnStart) TrySpawnItems();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PhotonView> TrySpawnItems()
    {
        if (_hasTriedToSpawn || !(PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode)) return null;
        _hasTriedToSpawn = true;
        return SpawnItems(GetSpawnSpots());
    }

    public virtual List<PhotonView> SpawnItems(List<Transform> spots)
    {
        var views = new List<PhotonView>();
        var objects = GetObjectsToSpawn(spots.Count, canRepeatSpawns);
        for (int i = 0; i < spots.Count && i < objects.Count; i++)
        {
            var prefab = objects[i];
            if (prefab == null || UnityEngine.Random.value > baseSpawnChance) continue;
            var go = PhotonNetwork.InstantiateItemRoom(prefab.name, spots[i].position, spots[i].rotation);
            if (go == null) continue;
            InitializePhysics(go);
            views.Add(go.GetComponent<PhotonView>());
        }
        return views;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitializePhysics(GameObject spawned)
    {
        var rig = spawned.GetComponent<Rigidbody>();
        if (rig != null) rig.isKinematic = isKinematic;
        spawned.transform.position += Vector3.up * 0.1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual List<Transform> GetSpawnSpots()
    {
        var spots = new List<Transform>(spawnSpots);
        if (spots.Count == 0) spots.Add(transform);
        return spots;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual List<GameObject> GetObjectsToSpawn(int spawnCount, bool canRepeatSpawns)
    {
        var list = new List<GameObject>();
        var pool = new List<GameObject>(possibleItems);
        if (pool.Count == 0)
            foreach (var item in ItemDatabase.Instance.Objects)
                if (item != null) pool.Add(item.gameObject);
        for (int i = 0; i < spawnCount && pool.Count > 0; i++)
        {
            int pick = UnityEngine.Random.Range(0, pool.Count);
            list.Add(pool[pick]);
            if (!canRepeatSpawns) pool.RemoveAt(pick);
        }
        return list;
    }
}

/// <summary>Spawns one given item at its place.</summary>
public class SingleItemSpawner : MonoBehaviourPun, ISpawner
{
    public GameObject prefab;
    public bool isKinematic;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PhotonView> TrySpawnItems()
    {
        if (prefab == null || !(PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode)) return null;
        var go = PhotonNetwork.InstantiateItemRoom(prefab.name, transform.position, transform.rotation);
        var views = new List<PhotonView>();
        if (go != null && go.GetComponent<PhotonView>() is PhotonView view) views.Add(view);
        return views;
    }
}

/// <summary>Scatters props over an area by rays; constraints accept or reject points, modifiers shape the copies.</summary>
public class PropSpawner : LevelGenStep
{
    /// <summary>A candidate point of the scatter.</summary>
    public class SpawnData
    {
        public Vector3 pos;
        public Vector3 normal = Vector3.up;
        public Vector3 rayDir = Vector3.down;
        public RaycastHit hit;
        public Transform spawnerTransform;
        public int spawnCount;
        public float placementDistance;
        public Vector2 placement;
    }

    public GameObject[] props = Array.Empty<GameObject>();
    public GameObjectList overridePropsList;
    public bool overrideProps;
    public Vector2 area = new Vector2(50f, 50f);
    public float rayLength = 5000f;
    public bool raycastPosition = true;
    public float rayNearCutoff;
    public Vector3 rayDirectionOffset;
    public int nrOfSpawns = 100;
    public int currentSpawns;
    public bool syncTransforms = true;
    public float chanceToUseSpawner = 1f;
    public bool cullRandomly;
    public HelperFunctions.LayerType layerType = HelperFunctions.LayerType.TerrainMap;
    public List<PropSpawnerConstraint> constraints = new List<PropSpawnerConstraint>();
    public List<PropSpawnerMod> modifiers = new List<PropSpawnerMod>();
    public List<PropSpawnerConstraintPost> postConstraints = new List<PropSpawnerConstraintPost>();
    public List<PostSpawnBehavior> postSpawnBehaviors = new List<PostSpawnBehavior>();
    public Dictionary<GameObject, SpawnData> AllSpawnData = new Dictionary<GameObject, SpawnData>();

    /// <summary>Removes every spawned copy.</summary>
    public override void Clear()
    {
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            var child = transform.GetChild(i).gameObject;
            if (Application.isPlaying) Destroy(child); else DestroyImmediate(child);
        }
        AllSpawnData.Clear();
        currentSpawns = 0;
    }

    /// <summary>Fills the area up to nrOfSpawns (a bounded number of attempts) at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Go()
    {
        var steps = SpawnNew(true);
        while (steps.MoveNext()) { }
    }

    /// <summary>Fills the area step by step (one attempt per step).</summary>
    public IEnumerator SpawnNew(bool clear)
    {
        if (clear) Clear();
        if (UnityEngine.Random.value > chanceToUseSpawner) yield break;
        int attempts = nrOfSpawns * 20;
        for (int i = 0; i < attempts && currentSpawns < nrOfSpawns; i++)
        {
            if (TryToSpawn()) currentSpawns++;
            yield return null;
        }
    }

    public void Spawn() => Go();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryToSpawn()
    {
        var pool = overrideProps && overridePropsList != null && overridePropsList.gameObjects.Length > 0 ? overridePropsList.gameObjects : props;
        if (pool.Length == 0) return false;
        var data = GetRandomPoint();
        if (data == null) return false;
        foreach (var c in constraints)
            if (c != null && !c.mute && !c.CheckConstraint(data)) return false;
        var prefab = pool[UnityEngine.Random.Range(0, pool.Length)];
        if (prefab == null) return false;
        var spawned = HelperFunctions.SpawnPrefab(prefab, data.pos, Quaternion.LookRotation(Vector3.forward, data.normal), transform);
        foreach (var m in modifiers)
            if (m != null && !m.mute) m.ModifyObject(spawned, data);
        foreach (var condition in spawned.GetComponents<CustomSpawnCondition>())
            if (condition != null && !condition.CheckCondition(data)) { DestroyImmediate(spawned); return false; }
        foreach (var p in postConstraints)
            if (p != null && !p.mute && !p.CheckConstraint(spawned, data)) { DestroyImmediate(spawned); return false; }
        AllSpawnData[spawned] = data;
        return true;
    }

    /// <summary>
    /// A random point of the area (on the spawner's right/up) cast along its forward onto the ground
    /// (null when nothing is hit); rayNearCutoff tilts the ray with the forward part, it does not move its start.
    /// </summary>
    public virtual SpawnData GetRandomPoint()
    {
        var placement = new Vector2(UnityEngine.Random.value, UnityEngine.Random.value);
        var from = transform.position + transform.right * Mathf.Lerp(-area.x * 0.5f, area.x * 0.5f, placement.x) + transform.up * Mathf.Lerp(-area.y * 0.5f, area.y * 0.5f, placement.y);
        var dir = (transform.forward + transform.forward * rayNearCutoff + rayDirectionOffset).normalized;
        var data = new SpawnData { pos = from, rayDir = dir, spawnerTransform = transform, placement = placement };
        if (!raycastPosition) return data;
        if (!Physics.Raycast(from, dir, out RaycastHit hit, rayLength - rayNearCutoff)) return null;
        data.hit = hit;
        data.pos = hit.point;
        data.normal = hit.normal;
        return data;
    }
}

/// <summary>A list of prefabs kept as an asset (a prop spawner's override list).</summary>
public class GameObjectList : ScriptableObject
{
    public GameObject[] gameObjects = Array.Empty<GameObject>();
}

[Serializable]
public abstract class PropSpawnerConstraint
{
    public string name;
    public bool mute;

    public bool Muted => mute;

    public abstract bool CheckConstraint(PropSpawner.SpawnData spawnData);

    public virtual void ShowGizmos(Transform transform) { }
}

[Serializable]
public abstract class PropSpawnerMod
{
    public string name;
    public bool mute;

    public abstract void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData);
}

[Serializable]
public abstract class PropSpawnerConstraintPost
{
    public string name;
    public bool mute;

    public abstract bool CheckConstraint(GameObject spawned, PropSpawner.SpawnData spawnData);
}

/// <summary>Places decoration under its root (a coroutine over frames).</summary>
public class DecorSpawner : MonoBehaviour
{
    public GameObject[] props = Array.Empty<GameObject>();
    public List<GameObject> spawnedObjects = new List<GameObject>();
    public int count = 20;
    public float radius = 10f;

    public void Spawn() => StartCoroutine(Execute());

    public void Clear()
    {
        foreach (var go in spawnedObjects) if (go != null) DestroyImmediate(go);
        spawnedObjects.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Execute()
    {
        for (int i = 0; i < count && props.Length > 0; i++)
        {
            var at = transform.position + new Vector3(UnityEngine.Random.Range(-radius, radius), 0f, UnityEngine.Random.Range(-radius, radius));
            if (props[i % props.Length] != null) spawnedObjects.Add(HelperFunctions.SpawnPrefab(props[i % props.Length], at, Quaternion.identity, transform));
            if (i % 10 == 9) yield return null;
        }
    }
}

/// <summary>Checks that a spot has something solid behind it (a rock's spine), for spawned props.</summary>
public class SpineCheck : CustomSpawnCondition
{
    public float distance = 2f;
    public Transform spine;
    public UnityEngine.Events.UnityEvent successEvent = new UnityEngine.Events.UnityEvent();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CheckCondition(PropSpawner.SpawnData data)
    {
        var from = spine != null ? spine : transform;
        bool ok = Physics.Raycast(from.position, -from.up, out RaycastHit _, distance);
        if (ok) successEvent?.Invoke();
        return ok;
    }
}

// ---- the constraint and modifier kinds ----

[Serializable]
public class PSC_Normal : PropSpawnerConstraint
{
    public float minAngle;
    public float maxAngle = 90f;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        float angle = Vector3.Angle(spawnData.normal, Vector3.up);
        return angle >= minAngle && angle <= maxAngle;
    }
}

[Serializable]
public class PSC_Height : PropSpawnerConstraint
{
    public float minHeight = float.NegativeInfinity;
    public float maxHeight = float.PositiveInfinity;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData) => spawnData.pos.y >= minHeight && spawnData.pos.y <= maxHeight;
}

[Serializable]
public class PSC_Perlin : PropSpawnerConstraint
{
    public float perlinSize = 10f;
    public float perlinOffset;
    public Vector2 minMax = new Vector2(0.5f, 1f);

    /// <summary>Noise over the ground plane: perlinSize 10 is one cycle per metre.</summary>
    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        float scale = perlinSize * 0.1f;
        float v = Mathf.PerlinNoise((spawnData.pos.x + 500f) * scale + perlinOffset, (spawnData.pos.z + 500f) * scale + perlinOffset);
        return v > minMax.x && v < minMax.y;
    }
}

[Serializable]
public class PSC_SameTypeDistance : PropSpawnerConstraint
{
    public float minDistance = 1f;
    public bool findAllSpawners;
    public Vector3 axisMultipliers = Vector3.one;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData) => true;
}

[Serializable]
public class PSC_CircleMask : PropSpawnerConstraint
{
    public float circleSize = 10f;
    public Vector3 offset;
    public bool inverted;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        if (spawnData.spawnerTransform == null) return true;
        var d = spawnData.pos - (spawnData.spawnerTransform.position + offset);
        bool inside = new Vector2(d.x, d.z).magnitude <= circleSize;
        return inside != inverted;
    }
}

[Serializable]
public class PSC_NearObject : PropSpawnerConstraint
{
    public float distance = 2f;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData) => true;
}

[Serializable]
public class PSC_LineCheck : PropSpawnerConstraint
{
    public Vector3 offset = Vector3.up;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData) => !Physics.Raycast(spawnData.pos, offset.normalized, out RaycastHit _, offset.magnitude);
}

[Serializable]
public class PSC_Embedded : PropSpawnerConstraint
{
    public override bool CheckConstraint(PropSpawner.SpawnData spawnData) => true;
}

[Serializable]
public class PSC_SpawnZone : PropSpawnerConstraint
{
    public override bool CheckConstraint(PropSpawner.SpawnData spawnData) => true;
}

[Serializable]
public class PSC_SurfaceRestrictions : PropSpawnerConstraint
{
    public override bool CheckConstraint(PropSpawner.SpawnData spawnData) => true;
}

[Serializable]
public class PSC_BannedMaterial : PropSpawnerConstraint
{
    public List<Material> materials = new List<Material>();

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData) => true;
}

[Serializable]
public class PSC_RequiredMaterial : PropSpawnerConstraint
{
    public List<Material> materials = new List<Material>();

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData) => true;
}

[Serializable]
public class PSC_VolumeLight : PropSpawnerConstraint
{
    public float minLight;
    public float maxLight = 1f;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData) => true;
}

[Serializable]
public class PSM_RandomScale : PropSpawnerMod
{
    public float minScaleMult = 1f;
    public float maxScaleMult = 1f;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
        => spawned.transform.localScale *= UnityEngine.Random.Range(minScaleMult, maxScaleMult);
}

[Serializable]
public class PSM_RandomRotation : PropSpawnerMod
{
    public float minRotation;
    public float maxRotation = 1f;

    /// <summary>Turns the copy part of the way (minRotation…maxRotation, 1 = all) towards a random orientation.</summary>
    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
        => spawned.transform.rotation = Quaternion.Slerp(spawned.transform.rotation, UnityEngine.Random.rotation, UnityEngine.Random.Range(minRotation, maxRotation));
}

[Serializable]
public class PSM_NormalOffset : PropSpawnerMod
{
    public float minOffset;
    public float maxOffset;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
        => spawned.transform.position += spawnData.normal * UnityEngine.Random.Range(minOffset, maxOffset);
}

[Serializable]
public class PSM_SetUpRotationToNormal : PropSpawnerMod
{
    public float minEffect = 1f;
    public float maxEffect = 1f;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
        => spawned.transform.rotation = Quaternion.Slerp(spawned.transform.rotation, Quaternion.FromToRotation(Vector3.up, spawnData.normal) * spawned.transform.rotation, UnityEngine.Random.Range(minEffect, maxEffect));
}

[Serializable]
public class PSM_SetForwardRotationToNormal : PropSpawnerMod
{
    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
        => spawned.transform.rotation = Quaternion.LookRotation(spawnData.normal);
}

[Serializable]
public class PSM_UpLerp : PropSpawnerMod
{
    public float minUpLerp;
    public float maxUpLerp = 1f;
    public float randomPow = 1f;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
        => spawned.transform.up = Vector3.Lerp(spawned.transform.up, Vector3.up, Mathf.Lerp(minUpLerp, maxUpLerp, Mathf.Pow(UnityEngine.Random.value, randomPow)));
}

[Serializable]
public class PSM_LocalOffset : PropSpawnerMod
{
    public Vector3 offset;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData) => spawned.transform.localPosition += offset;
}

[Serializable]
public class PSM_PerlinOffset : PropSpawnerMod
{
    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData) { }
}

[Serializable]
public class PSM_PitonNormal : PropSpawnerMod
{
    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData) { }
}

[Serializable]
public class PSM_PlacementOffset : PropSpawnerMod
{
    public Vector3 offset;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData) => spawned.transform.position += offset;
}

[Serializable]
public class PSM_RandomOffset : PropSpawnerMod
{
    public Vector3 offset;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
        => spawned.transform.position += Vector3.Scale(offset, new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)));
}

[Serializable]
public class PSM_RayDirectionOffset : PropSpawnerMod
{
    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData) { }
}

[Serializable]
public class PSM_SnapPosition : PropSpawnerMod
{
    public float snap = 1f;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData) { }
}

[Serializable]
public class PSM_SpecificRotation : PropSpawnerMod
{
    public Vector3 rotation;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData) => spawned.transform.rotation = Quaternion.Euler(rotation);
}
