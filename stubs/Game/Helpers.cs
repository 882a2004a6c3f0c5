// Stand-in for the game's helper functions: layer masks, line checks against the terrain, look
// direction/angle conversions, spawning a prefab under a parent; and the Bezier helper of the vines.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class HelperFunctions
{
    public enum LayerType { AllPhysical, TerrainMap, Terrain, Map, Default, CharacterAndDefault, AllPhysicalExceptCharacter, All_Objects }

    public static readonly LayerMask terrainMapMask = GetMask(LayerType.TerrainMap);
    public static readonly LayerMask CharacterMask = LayerMask.GetMask("Character");
    public static readonly LayerMask AllPhysical = GetMask(LayerType.AllPhysical);

    public static LayerMask GetMask(LayerType layerType)
    {
        switch (layerType)
        {
            case LayerType.TerrainMap: return LayerMask.GetMask("Terrain", "Map");
            case LayerType.Terrain: return LayerMask.GetMask("Terrain");
            case LayerType.Map: return LayerMask.GetMask("Map");
            case LayerType.Default: return LayerMask.GetMask("Default");
            case LayerType.CharacterAndDefault: return LayerMask.GetMask("Character", "Default");
            default: return ~0;
        }
    }

    /// <summary>The first hit between two points (default when nothing is in the way).</summary>
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius = 0f, QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var d = to - from;
        Physics.Raycast(from, d.normalized, out RaycastHit hit, d.magnitude);
        return hit;
    }

    /// <summary>Look angles (x yaw, y pitch, degrees) to a direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector3 LookToDirection(Vector3 look, Vector3 forward) => Quaternion.Euler(-look.y, look.x, 0f) * forward;

    /// <summary>A direction to look angles (x yaw, y pitch, degrees).</summary>
    public static Vector3 DirectionToLook(Vector3 dir)
    {
        var flat = new Vector3(dir.x, 0f, dir.z);
        float yaw = Vector3.SignedAngle(Vector3.forward, flat, Vector3.up);
        float pitch = Vector3.SignedAngle(flat.sqrMagnitude > 0f ? flat : Vector3.forward, dir, Vector3.Cross(Vector3.up, flat.sqrMagnitude > 0f ? flat : Vector3.forward));
        return new Vector3(yaw, -pitch, 0f);
    }

    public static Quaternion GetRotationWithUp(Vector3 forward, Vector3 up)
    {
        var f = Vector3.ProjectOnPlane(forward, up);
        return f.sqrMagnitude > 0f ? Quaternion.LookRotation(f, up) : Quaternion.FromToRotation(Vector3.up, up);
    }

    /// <summary>A copy of a prefab at a position and rotation under a parent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject SpawnPrefab(GameObject gameObject, Vector3 position, Quaternion rotation, Transform transform)
    {
        var copy = Object.Instantiate(gameObject, position, rotation, transform);
        return copy;
    }
}

public static class BezierCurve
{
    public static Vector3 QuadraticBezier(Vector3 p0, Vector3 p1, Vector3 p2, float t)
    {
        float u = 1f - t;
        return u * u * p0 + 2f * u * t * p1 + t * t * p2;
    }
}
