// Stand-in for UnityEngine.AI: navigation settings, build sources (collected for real from the
// scene's colliders) and mesh data held as values. No walkable surface is ever baked, so samples
// and paths find nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshBuildSourceShape { Mesh = 0, Terrain = 1, Box = 2, Sphere = 3, Capsule = 4, ModifierBox = 5 }
    public enum NavMeshCollectGeometry { RenderMeshes = 0, PhysicsColliders = 1 }
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance = 0, LowQualityObstacleAvoidance = 1, MedQualityObstacleAvoidance = 2, GoodQualityObstacleAvoidance = 3, HighQualityObstacleAvoidance = 4 }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
        public float minRegionArea { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
        public bool overrideTileSize { get; set; }
        public int tileSize { get; set; }
        public uint maxJobWorkers { get; set; }
        public bool preserveTilesOutsideBounds { get; set; }
        public string[] ValidationReport(Bounds buildBounds) => Array.Empty<string>();
    }

    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public int area { get; set; }
        public bool generateLinks { get; set; }
        public Object sourceObject { get; set; }
        public Component component { get; set; }
    }

    public struct NavMeshBuildMarkup
    {
        public bool overrideArea { get; set; }
        public int area { get; set; }
        public bool overrideIgnore { get; set; }
        public bool ignoreFromBuild { get; set; }
        public bool overrideGenerateLinks { get; set; }
        public bool generateLinks { get; set; }
        public bool applyToChildren { get; set; }
        public Transform root { get; set; }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
        public int[] areas;
    }

    public struct NavMeshQueryFilter
    {
        public int areaMask { get; set; }
        public int agentTypeID { get; set; }
    }

    public sealed class NavMeshData : Object
    {
        public NavMeshData() : this(0) { }
        public NavMeshData(int agentTypeID) { this.agentTypeID = agentTypeID; }

        internal int agentTypeID;
        internal NavMeshBuildSettings m_Settings;
        internal int m_SourceCount;
        public Bounds sourceBounds { get; internal set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    public struct NavMeshDataInstance
    {
        internal int m_Id;
        public bool valid => m_Id != 0 && NavMesh.s_Instances.ContainsKey(m_Id);
        public Object owner { get; set; }
        public void Remove() => NavMesh.RemoveNavMeshData(this);
    }

    public sealed class NavMeshPath
    {
        private Vector3[] m_Corners = Array.Empty<Vector3>();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners => (Vector3[])m_Corners.Clone();
        public int GetCornersNonAlloc(Vector3[] results) { int n = Math.Min(results.Length, m_Corners.Length); Array.Copy(m_Corners, results, n); return n; }
        public void ClearCorners() { m_Corners = Array.Empty<Vector3>(); status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        internal static readonly Dictionary<int, NavMeshData> s_Instances = new Dictionary<int, NavMeshData>();
        private static int s_NextId;
        private static readonly Dictionary<string, float> s_AreaCosts = new Dictionary<string, float>();

        public static float avoidancePredictionTime { get; set; } = 2f;
        public static int pathfindingIterationsPerFrame { get; set; } = 100;

        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings
        {
            agentTypeID = agentTypeID, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f,
            minRegionArea = 2f, voxelSize = 0.1666667f, tileSize = 256,
        };

        public static NavMeshBuildSettings CreateSettings() => GetSettingsByID(0);
        public static int GetSettingsCount() => 1;
        /// <summary>
        /// Ignores the index and always gives the default agent type, whereas Unity lists every
        /// agent type set up in the project.
        /// </summary>
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => GetSettingsByID(0);
        public static string GetSettingsNameFromID(int agentTypeID) => agentTypeID == 0 ? "Humanoid" : null;
        /// <summary>
        /// Only Unity's three built-in area names resolve. Areas added in the project's settings
        /// give -1 here.
        /// </summary>
        public static int GetAreaFromName(string areaName) => areaName == "Walkable" ? 0 : areaName == "Not Walkable" ? 1 : areaName == "Jump" ? 2 : -1;

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData == null) throw new ArgumentNullException(nameof(navMeshData));
            int id = ++s_NextId;
            s_Instances[id] = navMeshData;
            return new NavMeshDataInstance { m_Id = id };
        }

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData, Vector3 position, Quaternion rotation)
        {
            navMeshData.position = position;
            navMeshData.rotation = rotation;
            return AddNavMeshData(navMeshData);
        }

        public static void RemoveNavMeshData(NavMeshDataInstance handle) => s_Instances.Remove(handle.m_Id);
        public static void RemoveAllNavMeshData() => s_Instances.Clear();

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = Vector3.positiveInfinity, normal = Vector3.zero, distance = float.PositiveInfinity };
            // Always false here, since nothing is baked; Unity reports the nearest NavMesh point
            // within maxDistance.
            return false;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            return false;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) => CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return false;
        }

        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = Vector3.positiveInfinity, distance = float.PositiveInfinity };
            return false;
        }

        public static NavMeshTriangulation CalculateTriangulation() => new NavMeshTriangulation
        {
            vertices = Array.Empty<Vector3>(), indices = Array.Empty<int>(), areas = Array.Empty<int>(),
        };

        public static void SetAreaCost(int areaIndex, float cost) => s_AreaCosts[areaIndex.ToString()] = cost;
        /// <summary>
        /// Every unset area costs 1 here, Jump included, which Unity's default areas give a cost of
        /// 2.
        /// </summary>
        public static float GetAreaCost(int areaIndex) => s_AreaCosts.TryGetValue(areaIndex.ToString(), out var c) ? c : 1f;
    }

    public static class NavMeshBuilder
    {
        /// <summary>The enabled colliders (or mesh renderers) inside the bounds on the given layers.</summary>
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea,
                                          List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            if (results == null) throw new ArgumentNullException(nameof(results));
            results.Clear();
            if (geometry == NavMeshCollectGeometry.PhysicsColliders)
            {
                foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                {
                    if (c == null || !c.enabled || c.isTrigger || (includedLayerMask & (1 << c.gameObject.layer)) == 0) continue;
                    if (!c.bounds.Intersects(includedWorldBounds)) continue;
                    var source = Source(c, defaultArea);
                    // Markups here only exclude objects. Their overrideArea and
                    // overrideGenerateLinks are ignored, while Unity applies them to the collected
                    // sources.
                    if (source.HasValue && !Ignored(c.transform, markups)) results.Add(source.Value);
                }
            }
            else
            {
                foreach (var f in Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None))
                {
                    var r = f.GetComponent<MeshRenderer>();
                    if (f.sharedMesh == null || r == null || !r.enabled || (includedLayerMask & (1 << f.gameObject.layer)) == 0) continue;
                    if (!r.bounds.Intersects(includedWorldBounds) || Ignored(f.transform, markups)) continue;
                    results.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Mesh, sourceObject = f.sharedMesh, transform = f.transform.localToWorldMatrix, area = defaultArea, component = f });
                }
            }
        }

        public static void CollectSources(Transform root, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea,
                                          List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            CollectSources(new Bounds(Vector3.zero, Vector3.positiveInfinity), includedLayerMask, geometry, defaultArea, markups, results);
            if (root != null) results.RemoveAll(s => s.component == null || !s.component.transform.IsChildOf(root));
        }

        private static bool Ignored(Transform t, List<NavMeshBuildMarkup> markups)
        {
            if (markups == null) return false;
            foreach (var m in markups)
                if (m.overrideIgnore && m.ignoreFromBuild && m.root != null && (t == m.root || (m.applyToChildren && t.IsChildOf(m.root)))) return true;
            return false;
        }

        private static NavMeshBuildSource? Source(Collider c, int area)
        {
            Matrix4x4 m = c.transform.localToWorldMatrix;
            switch (c)
            {
                case BoxCollider b:
                    return new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Box, size = b.size, transform = m * Matrix4x4.Translate(b.center), area = area, component = c };
                case SphereCollider s:
                    return new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Sphere, size = Vector3.one * (s.radius * 2f), transform = m * Matrix4x4.Translate(s.center), area = area, component = c };
                case CapsuleCollider k:
                    return new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Capsule, size = new Vector3(k.radius * 2f, k.height, k.radius * 2f), transform = m * Matrix4x4.Translate(k.center), area = area, component = c };
                case MeshCollider mc when mc.sharedMesh != null:
                    return new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Mesh, sourceObject = mc.sharedMesh, transform = m, area = area, component = c };
                // Terrain colliders and other collider types give no source here, unlike Unity,
                // which also collects terrains.
                default:
                    return null;
            }
        }

        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            var data = new NavMeshData(buildSettings.agentTypeID) { position = position, rotation = rotation };
            Fill(data, buildSettings, sources, localBounds);
            return data;
        }

        public static bool UpdateNavMeshData(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            Fill(data, buildSettings, sources, localBounds);
            return true;
        }

        /// <summary>Finishes at once (there is nothing to bake).</summary>
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            Fill(data, buildSettings, sources, localBounds);
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        public static void Cancel(NavMeshData data) { }

        private static void Fill(NavMeshData data, NavMeshBuildSettings settings, List<NavMeshBuildSource> sources, Bounds bounds)
        {
            data.m_Settings = settings;
            data.m_SourceCount = sources?.Count ?? 0;
            data.sourceBounds = bounds;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public int agentTypeID { get; set; }
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public int avoidancePriority { get; set; } = 50;
        public Vector3 destination { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 desiredVelocity => Vector3.zero;
        /// <summary>
        /// Assigning nextPosition does nothing here; in Unity it moves the agent's simulated
        /// position.
        /// </summary>
        public Vector3 nextPosition { get => transform.position; set { } }
        public Vector3 steeringTarget => transform.position;
        public float remainingDistance => float.PositiveInfinity;
        public bool hasPath => false;
        public bool pathPending => false;
        public bool isOnNavMesh => false;
        public bool isOnOffMeshLink => false;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathInvalid;
        public NavMeshPath path { get; set; } = new NavMeshPath();
        public bool SetDestination(Vector3 target) { destination = target; return false; }
        public bool SetPath(NavMeshPath path) => false;
        public void ResetPath() { }
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; return false; }
        /// <summary>
        /// Moves the transform freely here; Unity keeps the move on the NavMesh.
        /// </summary>
        public void Move(Vector3 offset) => transform.position += offset;
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => NavMesh.CalculatePath(transform.position, targetPosition, areaMask, path);
    }
}
