using System;
using System.IO;
using LorviNex.Build.Models;
using LorviNex.Editor;
using LorviNex.Net;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorviNex.Airport
{
    /// <summary>
    /// Wakes the asset preloader whenever the Airport scene loads while a Forge session is active.
    /// </summary>
    internal static class AssetPreload
    {
        static bool _installed;
        static AssetPreloadRunner _runner;

        internal static void Install()
        {
            // Subscribes only once, so repeated Install calls do not fire OnSceneLoaded more than
            // once per load.
            if (_installed) return;
            _installed = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "Airport") return;
            if (!ForgeSession.Active) return;

            if (_runner == null)
            {
                // A single runner object is created lazily and kept across scene loads. Later
                // Airport loads only wake it again.
                var go = new GameObject("LorviNex_AssetPreload");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave;
                _runner = go.AddComponent<AssetPreloadRunner>();
            }
            _runner.Wake();
        }

        /// <summary>
        /// The map to preload: the configured map file, or the maps root - following its
        /// active.txt to the active map folder when the root holds no map.json itself.
        /// </summary>
        internal static string ResolveMapPath()
        {
            string root = DataPaths.ConfiguredMapFile ?? EditorSession.MapsRoot();
            if (string.IsNullOrWhiteSpace(root)) return null;
            if (!Directory.Exists(root))
                return File.Exists(root) ? root : null;
            if (File.Exists(Path.Combine(root, "map.json"))) return root;

            string marker = Path.Combine(root, "active.txt");
            if (!File.Exists(marker)) return root;
            string active = File.ReadAllText(marker).Trim();
            // An empty marker means there is no active map. This differs from a missing marker,
            // which falls back to the root.
            if (active.Length == 0) return null;

            string candidate = Path.GetFullPath(Path.Combine(root, active));
            // An active.txt path that resolves outside the maps root, e.g. "../x", is refused.
            // Because this is a prefix test, a sibling folder whose name starts with the root's
            // name still passes.
            return candidate.StartsWith(Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase)
                ? candidate : null;
        }
    }
}
