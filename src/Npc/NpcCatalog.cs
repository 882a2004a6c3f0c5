/*
 * Resolves NPC brush values, written as the prefix followed by a variant id, against the active
 * map's NPC variants, and builds inactive preview prefabs for them. TryGet looks up the cache by
 * variant id and checks a stamp made from body, scale, faction and model stamp. On a mismatch it
 * destroys the old prefab and calls Build, which parents the new one under one shared hidden
 * holder. Build uses the model template when one is found, or primitive shapes otherwise, and
 * always adds a ring coloured by faction. Part reuses one material per colour across all previews.
 */
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build.Models;
using LorviNex.Format;
using LorviNex.Generation;
using UnityEngine;

namespace LorviNex.Npc;

/// <summary>
///     Brush entries for the active map's NPC variants. Each variant gets an inactive preview prefab, built from its
///     model or from primitives, with a ring coloured by faction, kept under a hidden holder and cached until its
///     definition changes.
/// </summary>
internal static class NpcCatalog
{
    internal const string Prefix = "npc:";

    /// <summary>Hidden, persistent parent of the built previews.</summary>
    private static Transform _holder;

    /// <summary>Whether a brush value names an NPC variant.</summary>
    internal static bool Is(string name)
    {
        return !string.IsNullOrEmpty(name) && name.StartsWith(Prefix, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The variant id inside such a name, or null if it is none of ours.</summary>
    internal static string IdOf(string name)
    {
        // Drops the prefix, so "npc:Guard" yields "Guard".
        return Is(name) ? name[Prefix.Length..] : null;
    }

    /// <summary>The variant for an NPC brush value, or null if unknown.</summary>
    internal static NpcTypeSpec TypeOf(string name)
    {
        string id = IdOf(name);
        if (id == null) return null;
        PeakMap map = RuntimeGenerator.ActiveMap;
        NpcsSpec npcs = map?.Npcs;
        // Null when there is no active map or NPC section; ids match regardless of case.
        return npcs?.Types.FirstOrDefault(t => string.Equals(t.Id, id, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Yields nothing when there is no active map or NPC section, so callers can enumerate it
    /// without a null check.
    /// </summary>
    internal static IEnumerable<string> Names =>
        (RuntimeGenerator.ActiveMap?.Npcs?.Types ?? []).Select(t => Prefix + t.Id);

    internal static string Label(string name)
    {
        NpcTypeSpec type = TypeOf(name);
        // Falls back to the id when the display name is empty, and to the raw id when the variant
        // is unknown.
        return type != null ? string.IsNullOrEmpty(type.Name) ? type.Id : type.Name : IdOf(name);
    }

    /// <summary>The inactive prefab for a palette preview and a spawn marker, rebuilt when its definition changed.</summary>
    internal static bool TryGet(string name, out GameObject prefab)
    {
        prefab = null;
        NpcTypeSpec type = TypeOf(name);
        if (type == null) return false;
        // A "zombie" body skips the model lookup and so always gets the primitive figure.
        ModelLibrary.Entry model = type.Body == "zombie" ? null : ModelLibrary.Find(type.Body);
        // Scale is formatted to three decimals, so 1.0004 and 1 give the same stamp and no
        // rebuild; a changed model stamp does force one.
        string stamp = $"{type.Body}|{type.Scale:0.###}|{type.Faction}|{model?.Stamp}";
        if (Cache.TryGetValue(type.Id, out (string, GameObject) cached)
            && cached.Item2 != null && cached.Item1 == stamp)
        {
            prefab = cached.Item2;
            return true;
        }
        // On a cache miss the tuple is default, so Item2 is null and nothing is destroyed. Destroy
        // is deferred to the end of the frame.
        if (cached.Item2 != null) Object.Destroy(cached.Item2);
        prefab = Build(type, model);
        Cache[type.Id] = (stamp, prefab);
        return true;
    }

    private static readonly Dictionary<string, (string, GameObject)> Cache =
        new(System.StringComparer.OrdinalIgnoreCase);

    private static readonly Dictionary<Color, Material> PartMats = [];

    private static GameObject Build(NpcTypeSpec type, ModelLibrary.Entry model)
    {
        if (_holder == null)
        {
            GameObject holder = new("LorviNex_NpcPreviews");
            // Being inactive, the holder keeps every preview inactive in the hierarchy.
            // DontDestroyOnLoad keeps the previews across scene loads.
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            _holder = holder.transform;
        }

        GameObject root = new(Prefix + type.Id);
        root.transform.SetParent(_holder, false);
        int terrain = LayerMask.NameToLayer("Terrain");

        if (model != null)
        {
            GameObject body = Object.Instantiate(model.Template, root.transform, false);
            body.name = "preview";
            // Clamped to 0.01 so a zero or negative scale neither collapses nor mirrors the model.
            body.transform.localScale = Vector3.one * Mathf.Max(0.01f, type.Scale);
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
        }
        else
        {
            Color body = type.Body == "zombie" ? new Color(0.55f, 0.72f, 0.35f) : new Color(0.6f, 0.6f, 0.6f);
            Part(root.transform, PrimitiveType.Capsule, new Vector3(0f, 0.8f, 0f), new Vector3(0.6f, 0.8f, 0.5f), body);
            Part(root.transform, PrimitiveType.Sphere, new Vector3(0f, 1.75f, 0f), Vector3.one * 0.62f, new Color(0.93f, 0.62f, 0.3f));
            Part(root.transform, PrimitiveType.Sphere, new Vector3(0.12f, 2.1f, 0f), new Vector3(0.28f, 0.12f, 0.28f),
                new Color(0.85f, 0.8f, 0.7f), collider: false);
        }

        // Any faction other than "friendly" or "neutral", including null, gets the red ring.
        Color team = type.Faction == "friendly" ? new Color(0.3f, 0.85f, 0.35f)
            : type.Faction == "neutral" ? new Color(0.95f, 0.8f, 0.2f) : new Color(0.95f, 0.25f, 0.2f);
        Part(root.transform, PrimitiveType.Cylinder, new Vector3(0f, 0.02f, 0f), new Vector3(1.1f, 0.01f, 1.1f), team, collider: false);

        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            if (terrain >= 0) t.gameObject.layer = terrain;
        return root;
    }

    private static void Part(Transform parent, PrimitiveType kind, Vector3 pos, Vector3 scale, Color color,
        bool collider = true)
    {
        GameObject part = GameObject.CreatePrimitive(kind);
        part.transform.SetParent(parent, false);
        part.transform.localPosition = pos;
        part.transform.localScale = scale;
        // Removed immediately so the collider is already gone when the prefab is cloned later in
        // the same frame.
        if (!collider) Object.DestroyImmediate(part.GetComponent<Collider>());
        Renderer rend = part.GetComponent<Renderer>();
        // The null check also catches a cached material that has been destroyed.
        if (!PartMats.TryGetValue(color, out Material mat) || mat == null)
        {
            mat = new Material(LorviNex.Build.Primitives.BaseMaterial);
            mat.SetColor("_BaseColor", color);
            PartMats[color] = mat;
        }

        rend.sharedMaterial = mat;
    }
}
