namespace LorviNex.Build
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using LorviNex.Editor;

    /// <summary>
    /// Scatter-Ebenen: markiert einen Prop als Fläche, auf die Gegenstände einer
    /// bestimmten Schicht gestreut werden dürfen.
    /// </summary>
    public class ForgeScatterLayer : MonoBehaviour
    {
        /// <summary>1, 2, … die Höhe.</summary>
        public int Layer;

        /// <summary>Gruppe (eine Karte, ein Spawner): nur sie zählt.</summary>
        public string Group = "";
    }

    /// <summary>
    /// Zu welcher Schicht ein getroffener Collider gehört (oder keiner).
    /// Gecacht: das läuft bei jedem Wurf.
    /// </summary>
    internal static class ForgeScatterLayers
    {
        /// <summary>
        /// Keyed by collider instance ID; a null value is cached too and means the collider has no
        /// layer.
        /// </summary>
        private static readonly Dictionary<int, ForgeScatterLayer> ByCollider = new Dictionary<int, ForgeScatterLayer>();
        private static readonly Dictionary<int, bool> PropByCollider = new Dictionary<int, bool>();

        internal static void Reset()
        {
            // IDs can be reused after scene objects are destroyed, so the caches must be cleared
            // when the map is rebuilt.
            ByCollider.Clear();
            PropByCollider.Clear();
        }

        /// <summary>Gehört der getroffene Collider zu einem Prop (unabhängig von einer Schicht)?</summary>
        internal static bool IsProp(RaycastHit hit)
        {
            int id = hit.colliderInstanceID;
            // ID 0 means the ray hit nothing.
            if (id == 0) return false;
            if (PropByCollider.TryGetValue(id, out bool prop)) return prop;
            return LookUpProp(id, hit.collider);
        }

        /// <summary>Wie <see cref="IsProp(RaycastHit)"/>, aber von einem Collider aus – für den Flug.</summary>
        internal static bool IsProp(Collider collider)
        {
            if (!collider) return false;
            int id = collider.GetInstanceID();
            if (PropByCollider.TryGetValue(id, out bool prop)) return prop;
            return LookUpProp(id, collider);
        }

        private static bool LookUpProp(int id, Collider collider)
        {
            ForgeTag tag = collider ? collider.GetComponentInParent<ForgeTag>() : null;
            bool prop = tag && tag.kind == ForgeTag.Kind.Prop;
            PropByCollider[id] = prop;
            return prop;
        }

        internal static ForgeScatterLayer Of(RaycastHit hit)
        {
            int id = hit.colliderInstanceID;
            if (id == 0) return null;
            if (ByCollider.TryGetValue(id, out ForgeScatterLayer cached)) return cached;
            Transform t = hit.transform;
            ForgeScatterLayer layer = t ? t.GetComponentInParent<ForgeScatterLayer>() : null;
            ByCollider[id] = layer;            // null ist gecacht bedeutet "keine Schicht"
            return layer;
        }
    }

    /// <summary>
    /// Constraint für Scatter-Spawner: ohne passende Schicht darf nur Schicht 0 setzen,
    /// sonst nur auf eine niedrigere Schicht der eigenen Gruppe.
    /// </summary>
    public class ForgeLayerMask : PropSpawnerConstraint
    {
        /// <summary>Die eigene Schicht dieses Spawners. Gröber oder gleich gilt nicht.</summary>
        public int ownLayer;

        /// <summary>Die eigene Gruppe.</summary>
        public string ownGroup = "";

        public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
        {
            ForgeScatterLayer layer = ForgeScatterLayers.Of(spawnData.hit);
            // Ohne Schicht: nur der Gegenstandsspawner (Schicht 0)
            if (!layer || !string.Equals(layer.Group, ownGroup, StringComparison.Ordinal))
                return ownLayer == 0;
            // Equal or coarser layers are rejected, e.g. a layer-2 spawner may place on layer 1
            // but not on 2 or 3.
            return layer.Layer < ownLayer;           // nur auf einer niedrigeren Schicht
        }
        public override void ShowGizmos(Transform transform) { }
    }

    /// <summary>
    /// Spawner, der durch Schichten der eigenen Gruppe, die nicht passen, hindurch
    /// weiterwirft, bis er eine niedrigere Schicht trifft.
    /// </summary>
    public class ForgeLayerSpawner : ForgeSpawner
    {
        /// <summary>Die eigene Schicht. Ebene 0 geht direkt aufs Terrain.</summary>
        public int ownLayer;

        /// <summary>Die eigene Gruppe. Leer: Verhalten des normalen Spawners.</summary>
        public string ownGroup = "";

        public override PropSpawner.SpawnData GetRandomPoint()
        {
            PropSpawner.SpawnData data = SeeThrough();
            // Bei stabilen Versuchen den Treffer auf dem getroffenen Collider neu bestimmen.
            if (data != null && StableAttempts && data.hit.collider)
                Rehit(data);
            return data;
        }

        private void Rehit(PropSpawner.SpawnData data)
        {
            Transform t = transform;
            Vector3 p = t.position;
            p += t.right * Mathf.Lerp(-area.x * 0.5f, area.x * 0.5f, data.placement.x);
            p += t.up * Mathf.Lerp(-area.y * 0.5f, area.y * 0.5f, data.placement.y);
            // rayNearCutoff scales the forward part before normalising, so it changes the ray
            // direction, not the start point.
            Vector3 dd = (t.forward + t.forward * rayNearCutoff + rayDirectionOffset).normalized;
            // If the new ray misses the collider, the hit from SeeThrough is kept.
            if (!data.hit.collider.Raycast(new Ray(p, dd), out RaycastHit hit, rayLength + 1f))
                return;
            data.pos = hit.point;
            data.normal = hit.normal;
            data.hit = hit;
        }

        /// <summary>Höchstzahl der Weiterwürfe durch nicht passende Schichten.</summary>
        private const int MaxSteps = 24;

        private PropSpawner.SpawnData SeeThrough()
        {
            PropSpawner.SpawnData data = base.GetRandomPoint();
            // With no group set, the result is the base spawner's result unchanged.
            if (data == null || string.IsNullOrEmpty(ownGroup)) return data;
            Vector3 rayDir = data.rayDir.sqrMagnitude > 0.0001f ? data.rayDir.normalized : transform.forward;
            float covered = data.hit.distance;
            for (int step = 0; step < MaxSteps; step++)
            {
                ForgeScatterLayer layer = ForgeScatterLayers.Of(data.hit);
                if (!layer || !string.Equals(layer.Group, ownGroup, StringComparison.Ordinal))
                {
                    // Keine Schicht dieser Gruppe: nur Schicht 0 darf hier setzen.
                    if (ownLayer != 0) return null;
                    return data;
                }
                if (layer.Layer < ownLayer) return data;
                // Gröbere oder gleiche Schicht: dahinter weiterwerfen.
                float left = rayLength - covered - 0.05f;
                if (left <= 0.01f) return null;
                Vector3 origin = data.pos + rayDir * 0.05f;
                RaycastHit hit = HelperFunctions.LineCheck(origin, origin + rayDir * left, layerType, 0f, QueryTriggerInteraction.Ignore);
                // Nothing behind the blocking layer means no valid place, so this attempt gives no
                // point.
                if (hit.colliderInstanceID == 0) return null;
                covered += 0.05f + hit.distance;
                data.pos = hit.point;
                data.normal = hit.normal;
                data.hit = hit;
            }
            // After 24 stacked blocking surfaces the attempt is dropped.
            return null;
        }
    }
}
