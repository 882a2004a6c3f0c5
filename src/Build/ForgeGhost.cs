using System.Collections.Generic;
using LorviNex.Editor;
using LorviNex.Generation;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Build;

// Marks a `solid: false` placement: its colliders are switched off, and Pick still lets the
// editor find it by its meshes. Networked objects (anything with a PhotonView) are refused,
// as they would fall through the ground without colliders.
[global::System.Diagnostics.CodeAnalysis.SuppressMessage(
    "Correctness", "UNT0006", Justification = "Native object; Unity uses == to detect destroyed UnityEngine.Object wrappers.")]
internal sealed class ForgeGhost : MonoBehaviour
{
    /// <summary>
    /// Safe to call repeatedly: an existing ForgeGhost is reused rather than a second one added.
    /// </summary>
    internal static void Apply(GameObject go, BuildReport? report, string prefab)
    {
        if (go == null)
        {
            return;
        }

        // A networked item or suitcase would fall through the world once its collider is gone.
        if (go.GetComponentInChildren<PhotonView>(true) != null)
        {
            // The user-facing warning is German text; keep it in that language with the other
            // report messages.
            report?.Warn($"'{prefab}': „solid: false“ gilt nicht für vernetzte Gegenstände und Koffer (sie fielen durch den Boden) – ignoriert.");
            return;
        }

        // Strip right away as well as at Start.
        (go.GetComponent<ForgeGhost>()
          ?? go.AddComponent<ForgeGhost>()).Strip();
    }

    // The active ghosts, kept by OnEnable/OnDisable.
    internal static readonly HashSet<ForgeGhost> All = new();

    private void Strip()
    {
        foreach (var c in GetComponentsInChildren<Collider>(true))
        {
            // Inactive children are included so colliders on objects enabled later stay off too.
            if (c != null && c.enabled) c.enabled = false;
        }
    }

    private void OnEnable() => All.Add(this);
    private void OnDisable() => All.Remove(this);
    /// <summary>
    /// Start runs again after Apply to catch colliders added between placement and the first frame.
    /// </summary>
    private void Start() => Strip();

    // The piece of the nearest ghost mesh the ray hits within `maxDistance`, or null.
    // Tests mesh bounds, not triangles: one test per enabled mesh.
    internal static ForgeTag? Pick(Ray ray, float maxDistance, out float distance)
    {
        distance = float.MaxValue;
        ForgeTag? best = null;
        foreach (var ghost in All)
        {
            if (ghost == null) continue;
            var tag = ghost.GetComponent<ForgeTag>();
            if (tag == null) continue;
            foreach (var filter in ghost.GetComponentsInChildren<MeshFilter>(false))
            {
                var mesh = filter != null ? filter.sharedMesh : null;
                var renderer = filter != null ? filter.GetComponent<Renderer>() : null;
                if (mesh == null || renderer == null || !renderer.enabled) continue;
                var t = filter.transform;
                var local = new Ray(t.InverseTransformPoint(ray.origin), t.InverseTransformVector(ray.direction));
                // Bounds are in mesh space, so the ray is moved into the filter's local space
                // first; the hit is moved back to measure world distance, which handles scaled
                // transforms.
                if (!mesh.bounds.IntersectRay(local, out var d2)) continue;
                var hit = Vector3.Distance(ray.origin, t.TransformPoint(local.GetPoint(d2)));
                if (hit >= distance || hit > maxDistance) continue;
                distance = hit;
                best = tag;
            }
        }
        return best;
    }
}
