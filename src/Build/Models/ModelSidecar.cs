/*
 * Keeps a model's fixed setup (scale and per-material base, normal and emission textures, color,
 * smoothness) in a JSON file next to the model file, and applies it to a loaded model without
 * touching the model file. Load and Save find that file through PathFor, and Find and Get look up
 * entries by material name, ignoring case. Apply walks the model's materials, gives each one the
 * entry with the same name, and then rescales the hierarchy. The static helpers inspect a model's
 * slots by name (distinct names, real UVs, tint), so callers can decide which slots to configure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace LorviNex.Build.Models;

// Reine Regeln, keine Oberflächen: <Modell>.forge.json neben der FBX. Sie legt die feste
// Fassung eines Modells fest – Texturen, Farbe, Maßstab – und ändert die FBX selbst niemals.
internal sealed class ModelSidecar
{
    /// <summary>
    /// PathFor swaps the model's extension for this suffix: "Props/crate.fbx" becomes
    /// "Props/crate.forge.json".
    /// </summary>
    internal const string Suffix = ".forge.json";

    [JsonProperty("format")] public string Format = "peakmodel/1";
    /// <summary>
    /// Null means no scale. Empty treats 1 the same as null, and Apply ignores values of zero or
    /// below.
    /// </summary>
    [JsonProperty("scale", NullValueHandling = NullValueHandling.Ignore)] public float? Scale;
    [JsonProperty("materials")] public List<Mat> Materials = new();

    /// <summary>
    /// One override set per material slot, matched to Unity materials by Name, ignoring case. A
    /// null field means no override, and ignored nulls keep unset fields out of the JSON.
    /// </summary>
    internal sealed class Mat
    {
        [JsonProperty("name")] public string Name = "";
        [JsonProperty("baseMap", NullValueHandling = NullValueHandling.Ignore)] public string? BaseMap;
        [JsonProperty("normalMap", NullValueHandling = NullValueHandling.Ignore)] public string? NormalMap;
        [JsonProperty("emissionMap", NullValueHandling = NullValueHandling.Ignore)] public string? EmissionMap;
        /// <summary>
        /// Parsed as an HTML color in Apply. The leading '#' is optional, and a value that doesn't
        /// parse is skipped without a warning.
        /// </summary>
        [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)] public string? Color;
        /// <summary>
        /// Apply clamps this to 0..1 before writing _Smoothness.
        /// </summary>
        [JsonProperty("smoothness", NullValueHandling = NullValueHandling.Ignore)] public float? Smoothness;
        [JsonProperty("noTexture", NullValueHandling = NullValueHandling.Ignore)] public bool? NoTexture;
    }

    /// <summary>
    /// Linear scan where the first match wins. A later entry whose name differs only in case is
    /// never returned.
    /// </summary>
    internal Mat? Find(string name)
    {
        foreach (var m in Materials)
            if (string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)) return m;
        return null;
    }

    /// <summary>
    /// Appends an empty entry when none exists, so Empty stays true until one of its fields is set.
    /// </summary>
    internal Mat Get(string name)
    {
        var m = Find(name);
        if (m == null) { m = new Mat { Name = name }; Materials.Add(m); }
        return m;
    }

    /// <summary>
    /// Deep copy by JSON round trip. The fresh object's Materials list starts empty, so entries are
    /// not doubled.
    /// </summary>
    internal ModelSidecar Clone() => JsonConvert.DeserializeObject<ModelSidecar>(JsonConvert.SerializeObject(this))!;

    // Ohne eine einzige Regel: keine Datei auf der Platte.
    internal bool Empty =>
        (!Scale.HasValue || Mathf.Approximately(Scale.Value, 1)) &&
        Materials.TrueForAll(m => m.BaseMap == null && m.NormalMap == null && m.EmissionMap == null &&
                                  m.Color == null && m.Smoothness == null && m.NoTexture == null);

    /// <summary>
    /// When GetDirectoryName returns null, "." is used as the directory.
    /// </summary>
    internal static string PathFor(string modelFile) =>
        Path.Combine(Path.GetDirectoryName(modelFile) ?? ".", Path.GetFileNameWithoutExtension(modelFile) + Suffix);

    /// <summary>
    /// Returns null both when no file exists and when reading or parsing fails. A failure is only
    /// logged as a warning naming the model file.
    /// </summary>
    internal static ModelSidecar? Load(string modelFile)
    {
        try
        {
            var p = PathFor(modelFile);
            if (!File.Exists(p)) return null;
            // Replace makes collections read from JSON replace the field initializers rather than
            // being merged into them.
            return JsonConvert.DeserializeObject<ModelSidecar>(File.ReadAllText(p),
                new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning(
                $"[Forge] {Path.GetFileName(modelFile)}.forge.json: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Writes UTF-8 without a BOM and overwrites any existing file. It does not check Empty, and
    /// I/O exceptions reach the caller, unlike in Load.
    /// </summary>
    internal void Save(string modelFile) =>
        File.WriteAllText(PathFor(modelFile), JsonConvert.SerializeObject(this, Formatting.Indented),
            new System.Text.UTF8Encoding(false));

    // Jeder Materialname nur einmal.
    internal static List<Material> MaterialsOf(GameObject root)
    {
        // Distinct materials that share a name collapse to the first one found, because entries
        // are keyed by name.
        var list = new List<Material>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in AllMaterials(root))
            if (seen.Add(m.name)) list.Add(m);
        return list;
    }

    /// <summary>
    /// Includes inactive renderers, skips null slots, and removes duplicates by reference, so
    /// same-named materials can both appear.
    /// </summary>
    private static List<Material> AllMaterials(GameObject root)
    {
        var list = new List<Material>();
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            foreach (var m in r.sharedMaterials)
                if (m != null && !list.Contains(m)) list.Add(m);
        return list;
    }

    // Trägt dieser Slot echte UVs, also nicht alle auf einem Punkt?
    internal static bool HasUv(GameObject root, string material)
    {
        // Vertex- und Index-Puffer eines Gitters sind zwischen Schlitzen geteilt: wer alle Slots
        // durchgeht, hält dieselben Millionen UVs mehrfach in der Hand.
        var seen = new Dictionary<Mesh, Vector2[]?>();
        // Only SkinnedMeshRenderer meshes and MeshFilter meshes are checked. Renderers without a
        // mesh are skipped.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            Mesh? mesh = null;
            if (r is SkinnedMeshRenderer smr) mesh = smr.sharedMesh;
            else if (r.GetComponent<MeshFilter>() is { } mf) mesh = mf.sharedMesh;
            var mats = r.sharedMaterials;
            if (mesh == null || mats.Length == 0) continue;
            for (var i = 0; i < mesh.subMeshCount; i++)
            {
                // With fewer materials than submeshes, the extra submeshes are matched to the last
                // material. For example, with 3 submeshes and 2 materials, submesh 2 is matched to
                // mats[1].
                var m = mats[Mathf.Min(i, mats.Length - 1)];
                if (m == null || !string.Equals(m.name, material, StringComparison.OrdinalIgnoreCase)) continue;
                // Eine nicht lesbare Datei meldet nichts anderes als »leer«: dann ist sie verdächtig,
                // kein Beleg. Eher zuviel fragen als still durchgehen.
                if (!mesh.isReadable) return true;
                if (!seen.TryGetValue(mesh, out var uv)) seen[mesh] = uv = mesh.uv;
                // A missing UV set, or one whose length differs from the vertex count, counts as
                // no UVs for this submesh, and the search moves on.
                if (uv == null || uv.Length != mesh.vertexCount) continue;
                // Takes the UV bounding box over only the vertices this submesh indexes.
                float minU = float.MaxValue, minV = float.MaxValue, maxU = float.MinValue, maxV = float.MinValue;
                foreach (var i2 in mesh.GetIndices(i))
                {
                    var q = uv[i2];
                    if (q.x < minU) minU = q.x; if (q.x > maxU) maxU = q.x;
                    if (q.y < minV) minV = q.y; if (q.y > maxV) maxV = q.y;
                }
                // A span above 1e-4 on either axis counts as real UVs. If every index maps to
                // (0.5, 0.5), both spans are 0 and the search continues.
                if (maxU - minU > 1e-4f || maxV - minV > 1e-4f) return true;
            }
        }
        // Also reached when no slot carries the requested name.
        return false;
    }

    // Ist dieser Slot eingefärbt, also nicht hell und grau?
    internal static bool Colored(GameObject root, string material)
    {
        // Any same-named material with a non-neutral tint makes the slot count as colored. A
        // material without _BaseColor counts as white.
        foreach (var m in AllMaterials(root))
        {
            if (!string.Equals(m.name, material, StringComparison.OrdinalIgnoreCase)) continue;
            var c = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : Color.white;
            if (!Neutral(c)) return true;
        }
        return false;
    }

    /// <summary>
    /// Alpha is ignored. For example, (0.8, 0.8, 0.82) has min 0.8 and spread 0.02, so it is
    /// neutral; (0.4, 0.4, 0.4) is too dark, and (1, 0.9, 0.9) has a spread of 0.1, so neither is
    /// neutral.
    /// </summary>
    internal static bool Neutral(Color c)
    {
        var min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
        var max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        return min >= .5f && max - min <= .03f; // hell und grau
    }

    // Die feste Fassung auf das Modell anwenden.
    internal void Apply(GameObject root, string baseDir, List<string>? warnings)
    {
        // The key adds the color space, so one file used as both base and normal map is loaded
        // twice, once linear. Null results are cached too, so a missing file is warned about once
        // per Apply.
        var loaded = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        Texture2D Tex(string rel, bool linear)
        {
            var key = rel + (linear ? "|lin" : "");
            if (!loaded.TryGetValue(key, out var t)) loaded[key] = t = LoadTex(baseDir, rel, linear, warnings);
            return t;
        }
        // Every material whose name matches an entry gets that entry, including separate material
        // objects that share a name.
        foreach (var mat in AllMaterials(root))
        {
            var m = Find(mat.name);
            if (m == null) continue;
            // This runs before BaseMap, so an entry with both NoTexture and BaseMap ends up with
            // the BaseMap texture.
            if (m.NoTexture == true) SetBase(mat, null);
            // When the texture isn't found, Tex yields null and SetBase clears the existing base
            // map.
            if (!string.IsNullOrEmpty(m.BaseMap)) SetBase(mat, Tex(m.BaseMap!, false));
            if (!string.IsNullOrEmpty(m.NormalMap)) SetNormal(mat, Tex(m.NormalMap!, true));
            if (!string.IsNullOrEmpty(m.EmissionMap)) SetEmission(mat, Tex(m.EmissionMap!, false));
            // Runs after SetBase, so an explicit color overrides the white that SetBase sets.
            if (!string.IsNullOrEmpty(m.Color) &&
                ColorUtility.TryParseHtmlString(m.Color!.StartsWith('#') ? m.Color : "#" + m.Color, out var c))
                mat.SetColor("_BaseColor", c);
            if (m.Smoothness.HasValue) mat.SetFloat("_Smoothness", Mathf.Clamp01(m.Smoothness.Value));
        }
        if (Scale.HasValue && Scale.Value > 0f)
        {
            var s = Scale.Value;
            // Trägt der Skin-Knoten gegenüber der Wurzel einen eigenen Maßstab, wird er mit eingerechnet.
            var skin = root.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (skin != null)
            {
                // The matrix maps the skin node into the root's space, and its x lossy scale is
                // used as a uniform factor. For example, Scale 0.5 with a skin node at 100 gives s
                // = 50. Only the first SkinnedMeshRenderer is considered, and factors within 1% of
                // 1 or near zero are ignored.
                var rel = root.transform.worldToLocalMatrix * skin.transform.localToWorldMatrix;
                var along = rel.lossyScale.x;
                if (along > 1e-6f && Mathf.Abs(along - 1f) > 1e-2f)
                {
                    s *= along;
                    warnings?.Add($"Maßstab {Scale.Value:0.###} galt für die feste Fassung " +
                                  $"(Skin-Knoten {along:0.###}) – mit Skelett {s:0.###}.");
                }
            }
            if (!Mathf.Approximately(s, 1f)) ApplyScale(root, s);
        }
    }

    /// <summary>
    /// Returns null under a non-null type, after a warning, when the file isn't found.
    /// TextureResolver does the loading.
    /// </summary>
    private static Texture2D LoadTex(string baseDir, string rel, bool linear, List<string>? warnings)
    {
        var f = TextureResolver.Find(baseDir, rel);
        if (f == null) { warnings?.Add($"Textur '{rel}' nicht gefunden."); return null!; }
        return TextureResolver.Load(f, linear, warnings);
    }

    // Mit Textur wird die Grundfarbe weiß: die Textur ersetzt den Ton, sie färbt ihn nicht.
    internal static void SetBase(Material m, Texture2D? t)
    {
        // Also sets _MainTex when the shader has it, so shaders using either name get the texture.
        // Null clears both.
        m.SetTexture("_BaseMap", t);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", t);
        if (t != null)
        {
            var c = m.GetColor("_BaseColor"); // den Alpha-Kanal (Durchsicht) stehen lassen
            m.SetColor("_BaseColor", new Color(1, 1, 1, c.a));
        }
    }

    /// <summary>
    /// Null does nothing here, so unlike SetBase this cannot clear an existing normal map.
    /// </summary>
    internal static void SetNormal(Material m, Texture2D? t)
    {
        if (t == null) return;
        m.SetTexture("_BumpMap", t);
        m.SetFloat("_BumpScale", 1f);
        m.EnableKeyword("_NORMALMAP");
    }

    // Ohne die Emission-KEYWORDS liest der Standard-Shader die Emissionsmap gar nicht.
    internal static void SetEmission(Material m, Texture2D? t)
    {
        if (t == null) return;
        m.SetTexture("_EmissionMap", t);
        m.EnableKeyword("_EMISSION");
        // A near-black emission color would multiply the map to nothing, so only then is it set to
        // white. Any existing tint is kept.
        if (m.GetColor("_EmissionColor").maxColorComponent < 0.01f) m.SetColor("_EmissionColor", Color.white);
        m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
    }

    /// <summary>
    /// Scales the children instead of the root, so the root's own transform stays as placed.
    /// </summary>
    internal static void ApplyScale(GameObject root, float s)
    {
        var rootT = root.transform;
        // Animierte Modelle: alle Kinder unter einen skalierten Halter legen, statt sie einzeln zu verschieben.
        var anim = ModelAnimations.Of(root);
        // Animated path: all current children move under one uniformly scaled holder, the root's
        // Animation is destroyed, and the animation is rebound to the holder. The method returns
        // early.
        if (anim != null)
        {
            var holder = new GameObject("scaled").transform;
            holder.SetParent(rootT, false);
            // The ToList snapshot is needed because reparenting changes the child list while it is
            // being walked. The holder is excluded because it is already a child.
            foreach (var c in rootT.Cast<Transform>().Where(t => t != holder).ToList()) c.SetParent(holder, false);
            holder.localScale = Vector3.one * s;
            // Die alte Animation auf der Wurzel wird entfernt und auf den Halter neu gebunden.
            var old = rootT.GetComponent<Animation>();
            if (old != null) UnityEngine.Object.DestroyImmediate(old);
            ModelAnimations.Bind(anim, holder, null);
            return;
        }
        // A mesh on the root itself is moved onto a child named "mesh", so the child loop below
        // scales it too.
        if (rootT.GetComponent<MeshFilter>() != null)
        {
            var holder = new GameObject("mesh");
            holder.transform.SetParent(rootT, false);
            var mf = rootT.GetComponent<MeshFilter>();
            var mr = rootT.GetComponent<MeshRenderer>();
            holder.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            if (mr != null) holder.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
            UnityEngine.Object.DestroyImmediate(mf);
            if (mr != null) UnityEngine.Object.DestroyImmediate(mr);
        }
        // Each direct child's position and scale are multiplied. With s = 2, a child at (1, 0, 0)
        // with scale 1 ends at (2, 0, 0) with scale 2.
        foreach (Transform c in rootT) { c.localPosition *= s; c.localScale *= s; }
    }

    /// <summary>
    /// Lists the distinct texture paths referenced by any entry, ignoring case and keeping the
    /// first spelling.
    /// </summary>
    internal List<string> Files() =>
        Materials.SelectMany(m => new[] { m.BaseMap, m.NormalMap, m.EmissionMap })
            .Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList()!;
}
