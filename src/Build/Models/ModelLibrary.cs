/*
 * Loads custom model files from a map's models folder, the shared library folder and subscribed
 * workshop items into inactive template GameObjects, which are kept in a static, case-insensitive
 * dictionary keyed by file name without extension. LoadAll builds an ordered plan and feeds each
 * step to LoadPlanned. Within one pass the Chosen set makes the first source that loads
 * successfully win a name. Templates survive between passes and are reused while path, file stamp
 * and texture limit stay the same. Reload discards everything and repeats the last LoadAll call,
 * RegisterInto hands the templates out under the "model:" prefix, and SyncMap copies the models a
 * map uses into that map's folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Airport;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build.Models;

/// <summary>
/// Eigene Modelle aus Kartenordner, Bibliothek und Workshop-Abos laden und als Vorlagen
/// (Präfix "model:") bereitstellen. Bei gleichem Namen gewinnt die zuerst geplante Quelle.
/// </summary>
internal static class ModelLibrary
{
    internal const string Prefix = "model:";
    internal const string Biome = "Modelle";
    /// <summary>
    /// Threshold for Entry.Figure: an animated template with at least two clips counts as a figure.
    /// </summary>
    internal const int FigureMinClips = 2;

    /// <summary>
    /// Keyed by model name, ignoring case. An entry whose Template is null records a failed load
    /// with Error set; All still lists it, but Count and Find skip it.
    /// </summary>
    private static readonly Dictionary<string, Entry> Loaded = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names settled in the current pass. Plan clears it and LoadPlanned fills it, and only after a
    /// usable template exists.
    /// </summary>
    private static readonly HashSet<string> Chosen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Parent for all templates, created on first use. It stays inactive, so templates under it
    /// never show up in the scene.
    /// </summary>
    private static Transform _holder;
    /// <summary>
    /// Remembered by LoadAll so Reload can repeat the same call.
    /// </summary>
    private static string _lastMapDir;
    private static ISet<string> _lastOnly;

    internal sealed class Entry
    {
        internal string Name;
        internal string File;
        internal string Source;
        /// <summary>
        /// Result of StampOf at load time; LoadPlanned compares it to detect a changed model or
        /// sidecar file.
        /// </summary>
        internal string Stamp;
        internal GameObject Template;
        internal int Vertices;
        internal int Materials;
        /// <summary>
        /// TextureResolver.MaxSize captured inside the library texture scope; LoadPlanned checks it
        /// against LibraryLimit before reusing the template.
        /// </summary>
        internal int TextureLimit;
        internal Vector3 Size;
        internal bool Animated;
        internal string Error;
        internal readonly List<string> Warnings = new List<string>();

        internal int Clips
        {
            get
            {
                // Zero unless Prepare found a skinned mesh. The clips are counted on the first
                // Animation component in the hierarchy, including inactive children.
                if (!Animated || Template == null) return 0;
                return Template.GetComponentInChildren<Animation>(true)?.GetClipCount() ?? 0;
            }
        }

        /// <summary>Animierte Modelle mit mehreren Clips gelten als Figur.</summary>
        internal bool Figure => Clips >= FigureMinClips;
    }

    internal static string[] Extensions => ModelImport.Extensions;

    internal static IEnumerable<Entry> All => Loaded.Values;

    /// <summary>
    /// Counts only entries that loaded; failed entries stay in Loaded without a template.
    /// </summary>
    internal static int Count => Loaded.Values.Count(e => e.Template != null);

    internal static string LibraryDir => Path.Combine(LookApplier.MapsRoot, "_models");

    internal static string WorkshopDir => Path.Combine(LookApplier.MapsRoot, "_workshop");

    internal static Entry Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // Accepts both "model:Tree" and "Tree"; the prefix is stripped before lookup.
        if (name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) name = name.Substring(Prefix.Length);
        if (!Loaded.TryGetValue(name, out var entry) || entry.Template == null) return null;
        return entry;
    }

    internal static bool IsModel(string name)
        => !string.IsNullOrEmpty(name) && name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Alle Modelle laden; mit <paramref name="only"/> nur die genannten.</summary>
    internal static void LoadAll(string mapDir, ISet<string> only = null)
    {
        _lastMapDir = mapDir;
        _lastOnly = only;
        // Plan must run first because it resets Chosen; LoadPlanned then walks the steps in plan
        // order.
        foreach (var planned in Plan(mapDir, only)) LoadPlanned(planned);
        // With a restricted set, a requested name that no source supplied in this pass loses any
        // template left over from an earlier pass.
        if (only != null) DropUnprovided(only);
        if (Loaded.Count > 0)
            Plugin.Log.LogInfo("[Forge] Eigene Modelle: " + string.Join(", ", Loaded.Values.Select(e =>
                e.Error == null ? string.Format("{0} ({1} Vertices)", e.Name, e.Vertices) : e.Name + " FEHLER")));
    }

    /// <summary>Ladeplan: Kartenordner, dann Bibliothek, dann Workshop-Abos.</summary>
    internal static List<(string Name, string File, string Source)> Plan(string mapDir, ISet<string> only)
    {
        Chosen.Clear();
        var plan = new List<(string Name, string File, string Source)>();
        var sources = new List<(string Dir, string Source)>();
        // Order decides the winner: map folder, then library, then workshop. For example, if both
        // map/models/Tree.glb and _models/Tree.glb exist, both are planned, but only the map copy
        // loads.
        if (!string.IsNullOrEmpty(mapDir)) sources.Add((Path.Combine(mapDir, "models"), "Karte"));
        sources.Add((LibraryDir, "Bibliothek"));
        foreach (var (dir, source) in sources)
        {
            if (!Directory.Exists(dir)) continue;
            // Extensions are compared in lower case, and files are sorted ordinally so the plan is
            // the same on every run.
            foreach (var file in Directory.GetFiles(dir)
                .Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.Ordinal))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                // The filter uses the comparer of the set passed in.
                if (only == null || only.Contains(name)) plan.Add((name, file, source));
            }
        }
        foreach (var file in WorkshopFiles())
        {
            string name = Path.GetFileNameWithoutExtension(file);
            if (only == null || only.Contains(name)) plan.Add((name, file, "Workshop"));
        }
        return plan;
    }

    /// <summary>Einen Planeintrag laden; unveränderte Vorlagen werden wiederverwendet.</summary>
    internal static bool LoadPlanned((string Name, string File, string Source) p)
    {
        if (_holder == null)
        {
            var holder = new GameObject("LorviNex_Models");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            _holder = holder.transform;
        }
        if (Chosen.Contains(p.Name)) return false;
        // A leftover entry with a null template skips this block and simply loads again.
        if (Loaded.TryGetValue(p.Name, out var old) && old.Template != null)
        {
            bool unchanged = SameFile(old.File, p.File) && old.Stamp == StampOf(p.File);
            // A template is reused only when the file is unchanged and its texture limit still
            // fits the current library limit. If the limit no longer fits, the model reloads even
            // though the file is the same, and no message is logged.
            if (unchanged && TextureResolver.Fits(old.TextureLimit, TextureResolver.LibraryLimit))
            {
                Chosen.Add(p.Name);
                return false;
            }
            if (!unchanged)
                Plugin.Log.LogInfo("[Forge] Modell '" + p.Name + "': "
                    + (SameFile(old.File, p.File) ? "Datei geändert" : "andere Datei als bisher (" + old.File + ")") + " – wird neu geladen.");
            // The old template is destroyed before Load overwrites the dictionary entry.
            UnityEngine.Object.Destroy(old.Template);
        }
        Load(p.Name, p.File, p.Source);
        // Only a successful load claims the name, so after a failure a later source in the plan
        // still gets a chance.
        if (Loaded.TryGetValue(p.Name, out var now) && now.Template != null) Chosen.Add(p.Name);
        // Called after each real import. The method returns true only in that case, and false when
        // the step was skipped or its template was reused.
        NetKeepAlive.Pump(false);
        return true;
    }

    private static void DropUnprovided(ISet<string> only)
    {
        // Keys are copied with ToList because entries are removed inside the loop. Failed entries
        // without a template are left in place.
        foreach (var name in Loaded.Keys.Where(n => only.Contains(n) && !Chosen.Contains(n)).ToList())
        {
            var entry = Loaded[name];
            if (entry.Template == null) continue;
            Plugin.Log.LogWarning("[Forge] Modell '" + name + "': Die Karte braucht es, aber weder Kartenordner noch Bibliothek noch Abos liefern es – die Vorlage aus einem früheren Durchgang (" + entry.File + ") wird nicht benutzt.");
            UnityEngine.Object.Destroy(entry.Template);
            Loaded.Remove(name);
        }
    }

    /// <summary>Größe und Änderungszeit von Modell und Sidecar.</summary>
    private static string StampOf(string file)
    {
        string part(string f)
        {
            var info = new FileInfo(f);
            // A missing file yields "-", so a model without a sidecar stamps as "size:ticks|-".
            if (!info.Exists) return "-";
            return info.Length.ToString(CultureInfo.InvariantCulture) + ":" + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        }
        // Any exception, for example from resolving the sidecar path, turns the whole stamp into
        // an empty string.
        try { return part(file) + "|" + part(ModelSidecar.PathFor(file)); }
        catch { return ""; }
    }

    private static bool SameFile(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        // Paths are normalised to full form and compared ignoring case. If normalisation throws,
        // the raw strings are compared instead.
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>Modelldateien der abonnierten Workshop-Items (subscriptions.json).</summary>
    internal static List<string> WorkshopFiles()
    {
        var files = new List<string>();
        try
        {
            string subs = Path.Combine(WorkshopDir, "subscriptions.json");
            if (!File.Exists(subs)) return files;
            // Reads the "items" array. Ids are trimmed, blanks are dropped, duplicates are removed
            // ignoring case, and the rest are sorted ordinally for a stable order.
            var ids = (JObject.Parse(File.ReadAllText(subs))["items"]?.ToObject<List<string>>() ?? new List<string>())
                .Where(i => !string.IsNullOrWhiteSpace(i))
                .Select(i => i.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(i => i, StringComparer.Ordinal);
            foreach (var id in ids)
            {
                // Uses the folder WorkshopAssets reports and falls back to _workshop/<id> when it
                // returns null.
                string dir = WorkshopAssets.DirOf(id) ?? Path.Combine(WorkshopDir, id);
                if (!Directory.Exists(dir)) continue;
                // The model file must be named after the item id; the first extension in
                // Extensions order that exists wins, for example "123.glb" for id 123.
                string file = Extensions.Select(ext => Path.Combine(dir, id + ext)).FirstOrDefault(File.Exists);
                if (file != null) files.Add(file);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Forge] Workshop-Abos: " + e.Message); }
        return files;
    }

    internal static void Reload()
    {
        foreach (var entry in Loaded.Values)
            if (entry.Template != null) UnityEngine.Object.Destroy(entry.Template);
        // Clearing Loaded as well as destroying the templates forces a full import with no reuse.
        Loaded.Clear();
        LoadAll(_lastMapDir, _lastOnly);
    }

    private static void Load(string name, string file, string source)
    {
        var entry = new Entry { Name = name, File = file, Source = source, Stamp = StampOf(file) };
        // The entry is stored before importing, so a failure stays visible as an entry with Error
        // set.
        Loaded[name] = entry;
        try
        {
            GameObject root;
            using (TextureResolver.Library())
            {
                // MaxSize is read inside the library scope, so it reflects the limit that applies
                // to this import.
                entry.TextureLimit = TextureResolver.MaxSize;
                root = ModelImport.Load(file, _holder, entry.Warnings, null, null, null, true);
            }
            root.name = Prefix + name;
            // Template is assigned only after Prepare. If the import or Prepare throws, Template
            // stays null and Error keeps the message.
            Prepare(root, entry);
            entry.Template = root;
            foreach (var warning in entry.Warnings) Plugin.Log.LogWarning("[Forge] Modell '" + name + "': " + warning);
        }
        catch (Exception e)
        {
            entry.Error = e.Message;
            Plugin.Log.LogError(string.Format("[Forge] Modell '{0}': {1}", file, e));
        }
    }

    /// <summary>Ebene, Kollider, Vertex-/Materialzahl und Größe der Vorlage ermitteln.</summary>
    private static void Prepare(GameObject root, Entry entry)
    {
        // NameToLayer returns -1 when no "Terrain" layer exists; in that case the layers are left
        // as they are.
        int layer = LayerMask.NameToLayer("Terrain");
        var bounds = default(Bounds);
        bool first = true;
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
        {
            if (layer >= 0) t.gameObject.layer = layer;
            var filter = t.GetComponent<MeshFilter>();
            var skinned = t.GetComponent<SkinnedMeshRenderer>();
            Mesh mesh, pose;
            // For static meshes, the same mesh serves for the vertex count, the collider and the
            // bounds.
            if (filter != null && filter.sharedMesh != null) mesh = pose = filter.sharedMesh;
            else
            {
                if (skinned == null || skinned.sharedMesh == null) continue;
                // Skinned meshes get their current pose baked into a new mesh. That posed mesh
                // becomes the collider and the bounds source, while the original mesh still
                // supplies the vertex count.
                pose = new Mesh { name = skinned.sharedMesh.name + "_pose" };
                ModelAnimations.BakeLocal(skinned, pose);
                LookApplier.SharedMeshes.Add(pose);
                // Adding the posed collider first means the check at the next AddComponent finds a
                // collider and skips the unposed mesh.
                if (t.GetComponent<Collider>() == null) t.gameObject.AddComponent<MeshCollider>().sharedMesh = pose;
                mesh = skinned.sharedMesh;
                entry.Animated = true;
            }
            LookApplier.SharedMeshes.Add(mesh);
            if (t.GetComponent<Collider>() == null) t.gameObject.AddComponent<MeshCollider>().sharedMesh = mesh;
            entry.Vertices += mesh.vertexCount;
            // The eight corners of each mesh's local bounds are transformed into root space. The
            // first corner seeds the bounds; starting from default(Bounds) would wrongly include
            // the root origin.
            foreach (var corner in Corners(pose.bounds))
            {
                var local = root.transform.InverseTransformPoint(t.TransformPoint(corner));
                if (first)
                {
                    bounds = new Bounds(local, Vector3.zero);
                    first = false;
                }
                else bounds.Encapsulate(local);
            }
        }
        // Material slots are summed over all renderers, so a material shared by two renderers
        // counts twice. Size stays zero when no mesh was found.
        entry.Materials = root.GetComponentsInChildren<Renderer>(true).Sum(r => r.sharedMaterials.Length);
        entry.Size = bounds.size;
    }

    internal static IEnumerable<Vector3> Corners(Bounds b)
    {
        // Bits 1, 2 and 4 of i pick the sign on x, y and z. For example, i = 5 (binary 101) gives
        // the corner (+x, -y, +z).
        for (int i = 0; i < 8; i++)
            yield return b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
    }

    internal static void RegisterInto(Action<string, GameObject, string> register)
    {
        foreach (var entry in Loaded.Values)
            if (entry.Template != null) register(Prefix + entry.Name, entry.Template, Biome);
    }

    /// <summary>Von der Karte benutzte Modelle, die nicht aus dem Kartenordner stammen, dorthin kopieren.</summary>
    internal static string SyncMap(PeakMap map, string mapDir)
    {
        // Returns a space-joined note text, or null when there is nothing to report.
        if (map == null || string.IsNullOrEmpty(mapDir)) return null;
        // Collects names from props, emitted prefabs, scatters, the hostage model and NPC bodies
        // and animation sources, without the prefix.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var prop in map.Props)
        {
            if (IsModel(prop.Prefab)) used.Add(prop.Prefab.Substring(Prefix.Length));
            if (IsModel(prop.Emit?.Prefab)) used.Add(prop.Emit.Prefab.Substring(Prefix.Length));
        }
        foreach (var scatter in map.Scatters)
            foreach (var prefab in scatter.Prefabs ?? Array.Empty<string>())
                if (IsModel(prefab)) used.Add(prefab.Substring(Prefix.Length));
        if (IsModel(map.Game?.ObjectRules?.HostageModel)) used.Add(map.Game.ObjectRules.HostageModel.Substring(Prefix.Length));
        foreach (var npc in map.Npcs?.Types ?? new List<NpcTypeSpec>())
        {
            if (IsModel(npc?.Body)) used.Add(npc.Body.Substring(Prefix.Length));
            if (IsModel(npc?.AnimFrom)) used.Add(npc.AnimFrom.Substring(Prefix.Length));
        }
        var notes = new List<string>();
        string target = Path.Combine(mapDir, "models");
        foreach (var name in used)
        {
            // A used name with no entry at all is reported as missing.
            if (!Loaded.TryGetValue(name, out var entry))
            {
                notes.Add("Modell „" + name + "“ fehlt.");
                continue;
            }
            // Models that already come from the map folder need no copy.
            if (entry.Source == "Karte") continue;
            try
            {
                Directory.CreateDirectory(target);
                string srcDir = Path.GetDirectoryName(entry.File);
                var files = new List<string> { Path.GetFileName(entry.File) };
                // The model and its dependencies are copied to the same relative paths under the
                // map folder, overwriting existing files; dependencies that don't exist are
                // skipped.
                files.AddRange(ModelImport.Dependencies(entry.File));
                foreach (var rel in files)
                {
                    string from = Path.Combine(srcDir, rel);
                    string to = Path.Combine(target, rel);
                    if (!File.Exists(from)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(from, to, true);
                }
                notes.Add(Loc.Tr("Modell „" + name + "“ in den Kartenordner kopiert.", "Copied model “" + name + "” into the map folder."));
            }
            catch (Exception e) { notes.Add("„" + name + "“ konnte nicht kopiert werden: " + e.Message); }
        }
        // Credits are rewritten whenever the map uses any model, even when nothing was copied.
        if (used.Count > 0) WorkshopAssets.WriteMapCredits(mapDir);
        return notes.Count > 0 ? string.Join(" ", notes) : null;
    }
}
