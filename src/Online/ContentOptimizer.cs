using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Build;
using LorviNex.Build.Models;
using LorviNex.Build.Models.Optimize;
using Newtonsoft.Json.Linq;

namespace LorviNex.Online
{
    /// <summary>
    /// The 3D models of a content folder (map, asset, item) that are not yet as slim as the
    /// optimizer would write them (<see cref="ModelInfo.IsOptimized"/>), and the run that optimizes
    /// them in place (<see cref="ModelOptimizer.InPlaceRoutine"/>) before publishing. A model whose
    /// file name changes (e.g. .fbx → .glb) is renamed in the item.json of its item folder too; maps
    /// name their models without the extension and need no change.
    /// </summary>
    internal static class ContentOptimizer
    {
        /// <summary>One model that still needs optimizing.</summary>
        internal sealed class Pending
        {
            /// <summary>The content folder the model belongs to.</summary>
            internal string Dir = "";
            /// <summary>Path relative to <see cref="Dir"/>, with '/'.</summary>
            internal string Rel = "";
            internal string File = "";
            internal string WhyDe = "";
            internal string WhyEn = "";
            /// <summary>The model with the files it references.</summary>
            internal long Bytes;
            internal ModelInfo Info;
        }

        /// <summary>
        /// Models below <paramref name="dir"/> that need optimizing under <paramref name="settings"/>
        /// (null = defaults). Every <paramref name="kind"/> (map, asset, item) is searched the same
        /// way; with a <paramref name="usage"/> report, models the map no longer uses are left out;
        /// downloaded content is never listed (it is not changed).
        /// </summary>
        internal static List<Pending> Find(string kind, string dir, ModelOptimizer.Settings settings, MapUsage usage)
        {
            var list = new List<Pending>();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return list;
            settings = settings ?? ModelOptimizer.Settings.Default;
            foreach (var (rel, file) in MapPack.Files(dir))
            {
                if (!ModelImport.IsModel(rel)) continue;
                if (usage != null && usage.IsUnused(rel)) continue;
                if (Downloaded(file.FullName)) continue;
                var info = ModelInfo.Read(file.FullName);
                if (info.IsOptimized(settings.MaxTextureLarge, settings.MaxTriangles, out string whyDe, out string whyEn)) continue;
                list.Add(new Pending
                {
                    Dir = dir,
                    Rel = rel,
                    File = file.FullName,
                    WhyDe = whyDe ?? "",
                    WhyEn = whyEn ?? "",
                    Bytes = Math.Max(file.Length, info.TotalBytes),
                    Info = info,
                });
            }
            return list;
        }

        /// <summary>
        /// Optimizes the models one after the other. <paramref name="onItem"/> gets the 1-based
        /// number and the model before it starts; <paramref name="done"/> gets one result per
        /// model that ran (a cancel stops between models). Coroutine.
        /// </summary>
        internal static IEnumerator Run(List<Pending> pending, ModelOptimizer.Settings settings,
                                        Action<int, Pending> onItem, Action<List<ModelOptimizer.Result>> done,
                                        Func<bool> cancel = null)
        {
            var results = new List<ModelOptimizer.Result>();
            int i = 0;
            foreach (var p in pending ?? new List<Pending>())
            {
                if (cancel != null && cancel()) break;
                i++;
                try { onItem?.Invoke(i, p); }
                catch (Exception e) { Plugin.Log.LogWarning("[Online] Optimieren, Fortschritt: " + e.Message); }
                ModelOptimizer.Result result = null;
                yield return ModelOptimizer.InPlaceRoutine(p.File, settings, r => result = r);
                result = result ?? new ModelOptimizer.Result { Source = p.File, Error = "kein Ergebnis" };
                if (result.Error == null) Renamed(p, result.ModelFile);
                results.Add(result);
            }
            done?.Invoke(results);
        }

        /// <summary>Downloaded content is never rebuilt (the optimizer refuses it too).</summary>
        private static bool Downloaded(string file)
        {
            try
            {
                if (NetContent.IsShared(file)) return true;
                string net = Path.GetFullPath(MapStore.NetRoot).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return Path.GetFullPath(file).StartsWith(net, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// After a rename by the optimizer: references to the old file in the nearest item.json
        /// (between the model's folder and the content folder) now name the new file.
        /// </summary>
        private static void Renamed(Pending p, string newFile)
        {
            if (string.IsNullOrEmpty(newFile) || string.Equals(Path.GetFullPath(newFile), Path.GetFullPath(p.File), StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                string root = Path.GetFullPath(p.Dir).TrimEnd('\\', '/');
                string folder = Path.GetDirectoryName(Path.GetFullPath(p.File));
                while (folder != null && folder.Length >= root.Length)
                {
                    string json = Path.Combine(folder, "item.json");
                    if (File.Exists(json))
                    {
                        string oldRel = Rel(folder, p.File), newRel = Rel(folder, newFile);
                        var doc = JObject.Parse(File.ReadAllText(json));
                        int n = 0;
                        foreach (var v in doc.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList())
                            if (string.Equals(((string)v.Value).Replace('\\', '/'), oldRel, StringComparison.OrdinalIgnoreCase)) { v.Value = newRel; n++; }
                        if (n > 0)
                        {
                            File.WriteAllText(json, doc.ToString(Newtonsoft.Json.Formatting.Indented), new System.Text.UTF8Encoding(false));
                            Plugin.Log.LogInfo($"[Online] {json}: {oldRel} → {newRel} ({n}×).");
                        }
                        return;
                    }
                    if (folder.Length == root.Length) return;
                    folder = Path.GetDirectoryName(folder);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Online] item.json nach dem Optimieren anpassen: " + e.Message); }
        }

        private static string Rel(string folder, string file)
        {
            string full = Path.GetFullPath(file);
            return full.Substring(folder.Length).TrimStart('\\', '/').Replace('\\', '/');
        }
    }
}
