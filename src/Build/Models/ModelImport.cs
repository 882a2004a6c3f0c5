/*
 * Loads a model file by choosing a loader from its extension, then applies sidecar settings and
 * reports the textures the loader resolved. TextureResolver is begun with the model path and extra
 * search roots before loading and ended in finally, so a failing loader still closes the session.
 * Dependencies lists relative files a model needs for packaging: loader-reported references, the
 * sidecar and its relative files, and everything under textures/<model name>/.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LorviNex.Build.Models;

/// <summary>Dispatcher for model files by extension.</summary>
internal static class ModelImport
{
    /// <summary>
    /// Compared after lowercasing, so ".GLB" also counts as a model.
    /// </summary>
    internal static readonly string[] Extensions = { ".glb", ".gltf", ".obj", ".fbx" };

    /// <summary>
    /// A null file is treated as an empty path and gives false.
    /// </summary>
    internal static bool IsModel(string file) =>
        Extensions.Contains(Path.GetExtension(file ?? "").ToLowerInvariant());

    /// <param name="extraRoots">folders searched for missing textures</param>
    internal static GameObject Load(string file, Transform parent, List<string> warnings,
                                    ModelSidecar sidecar = null, IEnumerable<string> extraRoots = null,
                                    List<string> usedTextures = null, bool animated = false)
    {
        TextureResolver.Begin(file, extraRoots);
        try
        {
            // Any other extension throws InvalidDataException, which reaches the caller after
            // TextureResolver.End runs.
            var ext = Path.GetExtension(file).ToLowerInvariant();
            GameObject result = ext switch
            {
                ".obj" => ObjLoader.Load(file, parent, warnings),
                ".fbx" => FbxLoader.Load(file, parent, warnings),
                ".glb" or ".gltf" => GltfLoader.Load(file, parent, warnings, animated),
                _ => throw new InvalidDataException($"Format {ext} wird nicht unterstützt (GLB, glTF, OBJ, FBX)."),
            };
            // Sidecar settings are applied over the format's own result.
            var sc = sidecar ?? ModelSidecar.Load(file);
            if (sc != null)
                sc.Apply(result, Path.GetDirectoryName(file), warnings);
            // Textures resolved while loading are reported to the caller, without duplicates.
            usedTextures?.AddRange(TextureResolver.Used
                .Where(u => !usedTextures.Contains(u, StringComparer.OrdinalIgnoreCase)));
            return result;
        }
        finally
        {
            TextureResolver.End();
        }
    }

    /// <summary>Project-relative paths the model references (for auto-packaging).</summary>
    internal static List<string> Dependencies(string file)
    {
        var deps = new List<string>();
        // A file without a directory part is resolved against ".".
        var dir = Path.GetDirectoryName(file) ?? ".";
        var ext = Path.GetExtension(file).ToLowerInvariant();
        // Loader failures are only logged, so the sidecar and folder scan still contribute.
        try
        {
            if (ext == ".obj")
                deps.AddRange(ObjLoader.Dependencies(file));
            else if (ext is ".gltf" or ".glb")
                deps.AddRange(GltfLoader.Dependencies(file));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[Forge] Abhängigkeiten von '{Path.GetFileName(file)}': {ex.Message}");
        }
        // Sidecar: the sidecar file itself plus every relative path it references.
        var sidecarPath = ModelSidecar.PathFor(file);
        if (File.Exists(sidecarPath))
        {
            deps.Add(Path.GetFileName(sidecarPath));
            var scAssets = ModelSidecar.Load(file);
            if (scAssets != null)
                deps.AddRange(scAssets.Files().Where(f => !Path.IsPathRooted(f)));
        }
        // Files in textures/<model>/ beside the model belong to it as well.
        var ownFolder = Path.Combine(dir, "textures", Path.GetFileNameWithoutExtension(file));
        if (Directory.Exists(ownFolder))
            foreach (var f in Directory.GetFiles(ownFolder, "*", SearchOption.AllDirectories))
                deps.Add(f.Substring(dir.Length).TrimStart('\\', '/'));
        // Separators are normalised, rooted and ".."-prefixed paths and files missing beside the
        // model are dropped, and duplicates are removed case-insensitively.
        return deps.Select(r => r.Replace('/', Path.DirectorySeparatorChar))
            .Where(r => !Path.IsPathRooted(r) && !r.StartsWith("..", StringComparison.Ordinal)
                        && File.Exists(Path.Combine(dir, r)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
