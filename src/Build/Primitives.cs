using System;
using System.Collections.Generic;
using LorviNex.Editor;
using UnityEngine;

namespace LorviNex.Build;

/// <summary>
/// Einfache Formen (prim:…) als Bausteine: zur Laufzeit erzeugte, inaktive
/// Vorlagen mit Mesh, Collider und weißem Grundmaterial.
/// </summary>
internal static class Primitives
{
    internal const string Prefix = "prim:";

    /// <summary>Biom der Einträge – ein eigener, vom Biom-Filter
    /// weg wählbarer Reiter.</summary>
    internal const string Biome = "Formen";

    private static readonly Dictionary<string, GameObject> Templates =
        new(StringComparer.OrdinalIgnoreCase);
    private static Transform? _holder;
    private static Material? _material;
    internal static bool IsPrimitive(string? name)
        => !string.IsNullOrEmpty(name) && name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
    internal static IEnumerable<string> Names
    { get { return Templates.Keys; } }

    /// <summary>Das Mesh einer Form – für UV-Projektion und Vorschau-Maß.</summary>
    internal static Mesh? MeshOf(string key)
    {
        Ensure();
        return Templates.TryGetValue(key, out var t) && t != null
            ? t.GetComponent<MeshFilter>()?.sharedMesh : null;
    }

    /// <summary>Sechskant-Geometrie am Namen des Meshes erkennen
    /// (ohne den Sechskant-Keil).</summary>
    internal static bool IsHexMesh(Mesh? mesh)
        => mesh != null && mesh.name.StartsWith("Forge_Hex", StringComparison.Ordinal)
           && !mesh.name.StartsWith("Forge_HexWedge", StringComparison.Ordinal);

    /// <summary>Weißes Grundmaterial der Formen (URP-Lit, sonst Standard) –
    /// Fallback, wenn kein Material gewählt ist.</summary>
    internal static Material BaseMaterial
    {
        get
        {
            // Created once and shared by every template and every shape left unpainted.
            if (_material != null) return _material;
            // Falls back to the built-in Standard shader when URP Lit is not present.
            var shader = Shader.Find("Universal Render Pipeline/Lit")
                         ?? Shader.Find("Standard");
            _material = new Material(shader) { name = "Forge_Prim" };
            if (_material.HasProperty("_BaseColor"))
                _material.SetColor("_BaseColor", new Color(0.92f, 0.92f, 0.92f));
            if (_material.HasProperty("_Smoothness"))
                _material.SetFloat("_Smoothness", 0.35f);
            return _material;
        }
    }

    /// <summary>
    /// Meldet alle Formen unter dem Biom „Formen“ an.
    /// </summary>
    internal static void RegisterInto(Action<string, GameObject, string> register)
    {
        Ensure();
        foreach (var kvp in Templates)
            register(kvp.Key, kvp.Value, Biome);
    }

    private static void Ensure()
    {
        // Rebuilds everything if the holder was destroyed, even when templates are still listed.
        if (_holder != null && Templates.Count > 0) return;
        Templates.Clear();

        var root = new GameObject("LorviNex_Primitives");
        // The root stays inactive, so the templates under it never run or render in the scene.
        root.SetActive(false);
        // Keeps the templates across scene loads; without this, every load would force a rebuild.
        UnityEngine.Object.DontDestroyOnLoad(root);
        _holder = root.transform;

        Add("prim:sphere",   PrimitiveType.Sphere);
        Add("prim:cube",     PrimitiveType.Cube);
        Add("prim:capsule",  PrimitiveType.Capsule);
        AddMesh("prim:cylinder", MeshGen.Cylinder("Forge_Cylinder", 0f));
        AddMesh("prim:tube",     MeshGen.Cylinder("Forge_Tube", 0.4f));
        AddMesh("prim:wedge",    MeshGen.Wedge("Forge_Wedge"));
        AddMesh("prim:cone",     MeshGen.Cone("Forge_Cone"));
        AddMesh("prim:pyramid",  MeshGen.Pyramid("Forge_Pyramid"));
        AddMesh("prim:dome",     MeshGen.Dome("Forge_Dome"));
        AddMesh("prim:torus",    MeshGen.Torus("Forge_Torus", 0.1f));
        AddMesh("prim:hex",      MeshGen.Hexagon("Forge_Hex"));
    }

    /// <summary>
    /// Gewähltes Material auf eine platzierte Primitive setzen – gilt für jeden
    /// prim:‑Eintrag (alle Renderer). „original" und leer lassen den
    /// Original-Anstrich, ein unbekannter Name ebenfalls (samt Meldung).
    /// Liefert, wie viele Renderer gesetzt wurden.
    /// </summary>
    internal static int ApplyGameMaterial(GameObject instance, string? wanted,
                                          BuildReport? report, string id)
    {
        if (instance == null || string.IsNullOrWhiteSpace(wanted)
            || string.Equals(wanted, "original", StringComparison.OrdinalIgnoreCase))
            return 0;
        // Eigene Materialien über SurfaceMaterials auflösen, sonst im
        // Material-Katalog suchen.
        var mat = SurfaceMaterials.IsCustom(wanted)
            ? SurfaceMaterials.Resolve(wanted, null, report, id)
            : MaterialCatalog.Find(wanted.Trim());
        if (mat == null)
        {
            report?.Warn($"'{id}': Material '{wanted}' nicht in der Scene gefunden – bleibt weiß.");
            return 0;
        }

        int applied = 0;
        foreach (var r in instance.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mats = r.sharedMaterials;
            // Every slot gets the same material, so multi-material renderers turn uniform.
            for (int i = 0; i < mats.Length; i++) mats[i] = mat;
            r.sharedMaterials = mats;
            applied++;
        }
        // Bei Bild-Materialien die UVs nach dem Zuweisen projizieren.
        if (applied > 0 && SurfaceMaterials.IsCustomImage(mat))
            LookApplier.ProjectUvs(instance, false);
        return applied;
    }

    /// <summary>
    /// Ungleichmäßig skalierte Kugeln und Kapseln bekommen statt ihres
    /// Grundform-Colliders einen konvexen MeshCollider auf dem Renderer-Mesh;
    /// Trigger-Einstellung und Physik-Material bleiben erhalten. Gleichmäßig
    /// skalierte Formen behalten ihren Collider.
    /// </summary>
    internal static void FitCollider(GameObject instance)
    {
        if (instance == null) return;
        var s = instance.transform.lossyScale;
        float min = Mathf.Min(Mathf.Abs(s.x), Mathf.Min(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        float max = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        // A zero axis or an axis spread under 2 % keeps the original collider. Scale (1,1,1.01)
        // stays as is; (1,2,1) is replaced.
        if (min <= 0f || max / min < 1.02f) return;
        var sphere = instance.GetComponent<SphereCollider>();
        var capsule = instance.GetComponent<CapsuleCollider>();
        // Only sphere or capsule colliders are swapped. Shapes with a mesh collider already fit
        // any scale.
        Collider? old = sphere != null ? sphere : capsule;
        var mesh = instance.GetComponent<MeshFilter>()?.sharedMesh;
        if (old == null || mesh == null) return;

        bool trigger = old.isTrigger;
        var material = old.sharedMaterial;
        // The old collider is removed at once so the two never exist together in the same frame.
        UnityEngine.Object.DestroyImmediate(old);
        var mc = instance.AddComponent<MeshCollider>();
        mc.sharedMesh = mesh;
        // Convex is set so the collider also works with rigidbodies and triggers.
        mc.convex = true;
        mc.isTrigger = trigger;
        mc.sharedMaterial = material;
    }

    private static void Add(string key, PrimitiveType type)
    {
        var go = GameObject.CreatePrimitive(type);
        Finish(key, go);
    }

    private static void AddMesh(string key, Mesh mesh)
    {
        var go = new GameObject(key);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>();
        go.AddComponent<MeshCollider>().sharedMesh = mesh;
        Finish(key, go);
    }

    private static void Finish(string key, GameObject go)
    {
        go.name = key;
        go.transform.SetParent(_holder, false);
        // Shapes go on the Terrain layer when it exists, so ground searches can hit them.
        int layer = LayerMask.NameToLayer("Terrain");
        if (layer >= 0) go.layer = layer;
        go.GetComponent<MeshRenderer>().sharedMaterial = BaseMaterial;
        var mesh = go.GetComponent<MeshFilter>().sharedMesh;
        // Registered as shared so the mesh is recognized as shared geometry.
        if (mesh != null) LookApplier.SharedMeshes.Add(mesh);
        Templates[key] = go;
    }
}
