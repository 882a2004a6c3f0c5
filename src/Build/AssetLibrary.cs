using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using LorviNex.Build.Models;
using LorviNex.Format;

namespace LorviNex.Build
{
    /// <summary>
    /// Das Bundle-Register. Ein <b>Bundle</b> ist eine Datei mit Prefabs von
    /// Unity (<c>*.bundle</c>). Es liegt im Kartenordner unter <c>assets/</c>
    /// oder in der Bibliothek (<c>_assets</c>); die Karte trägt <b>Id</b> und
    /// <b>Prüfsumme</b>.
    ///
    /// <para>Die Prefabs erscheinen im Editor unter <c>Eigene</c>; die Karte
    /// trägt sie als <c>asset:&lt;Bundle-Id&gt;/&lt;Prefab&gt;</c>.</para>
    /// </summary>
    internal static class AssetLibrary
    {
        internal const string Prefix = "asset:";
        internal const string Biome = "Eigene";

        internal sealed class Entry
        {
            internal string Id;
            internal string File;
            /// <summary>Größe + Zeitstempel – daran merkt man eine ausgetauschte Datei.</summary>
            internal string Stamp;
            private string _sha;
            private string _shaStamp;
            /// <summary>
            /// Prüfsumme der Datei – erst beim Kopieren oder beim Vergleich
            /// gebraucht; beim Start Hunderte Megabyte zu hashen wäre unnötig.
            /// </summary>
            internal string Sha256
            {
                get
                {
                    string stamp = StampOf(File);
                    // The hash is recomputed whenever size or write time changes; if hashing
                    // fails, the previous value, possibly null, is returned.
                    if (_sha == null || stamp != _shaStamp)
                    {
                        try { _sha = Hash(File); _shaStamp = stamp; }
                        catch (Exception e) { Plugin.Log.LogWarning("[Forge] Prüfsumme von „" + File + "“: " + e.Message); }
                    }
                    return _sha;
                }
            }
            internal AssetBundle Handle;
            internal readonly List<(string name, GameObject prefab)> Prefabs = new List<(string, GameObject)>();
            internal readonly List<Material> Materials = new List<Material>();
        }

        private static readonly Dictionary<string, Entry> Loaded
            = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Material-Name → Bundle-Id für alle Materialien aus eigenen Bundles.
        /// </summary>
        private static readonly Dictionary<string, string> KnownBundleMaterials
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal static string BundleOfMaterial(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            lock (KnownBundleMaterials)
                return KnownBundleMaterials.TryGetValue(name.Trim(), out string id) ? id : null;
        }

        /// <summary>
        /// Materialien aus geladenen Bundles, die in diesem Durchgang nicht
        /// gewählt wurden – nur, wenn der Kartenbedarf bekannt ist.
        /// </summary>
        internal static System.Collections.Generic.HashSet<Material> HiddenMaterials()
        {
            var h = new System.Collections.Generic.HashSet<Material>();
            if (!_strictPass) return h;                    // ohne Kartenbedarf: nichts ausblenden
            foreach (var entry in Loaded.Values)
                if (!Chosen.Contains(entry.Id))
                    foreach (var m in entry.Materials)
                        if (m != null) h.Add(m);
            return h;
        }

        internal static int BundleCount => Loaded.Count;
        internal static int PrefabCount => Loaded.Values.Sum(e => e.Prefabs.Count);
        internal static bool IsAsset(string name) =>
            !string.IsNullOrEmpty(name) && name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Der Bibliotheksordner <c>_assets</c>: im gewählten Ordner, neben der
        /// gewählten Karte oder im Kartenverzeichnis.
        /// </summary>
        internal static string LibraryDir
        {
            get
            {
                var chosen = Plugin.MapFile?.Value;
                // Ein gewählter Ordner ohne map.json: die Bibliothek liegt darin.
                if (!string.IsNullOrWhiteSpace(chosen) && Directory.Exists(chosen)
                    && !File.Exists(Path.Combine(chosen, "map.json")))
                    return Path.Combine(chosen, "_assets");
                if (!string.IsNullOrWhiteSpace(chosen) && Directory.Exists(chosen))
                    return Path.Combine(Path.GetDirectoryName(chosen) ?? chosen, "_assets");
                return Path.Combine(DataPaths.Maps, "_assets");
            }
        }

        private static string _lastMapDir;
        private static bool _strictPass;
        /// <summary>
        /// Zuerst die Bundles der Karte selbst (<c>assets/</c>), dann die
        /// Bibliothek – ist der Kartenbedarf bekannt, nur was die Karte braucht.
        /// Danach die eigenen Modelle und Items.
        /// </summary>
        internal static void LoadAll(string mapDir, MapNeeds needs = null)
        {
            _lastMapDir = mapDir;
            needs ??= MapNeeds.ForLoad(mapDir);
            // Without a known map demand every bundle found is loaded; with one, only listed
            // bundles are kept and unprovided ones get dropped afterwards.
            _strictPass = needs != null;
            if (needs != null)
                Plugin.Log.LogInfo("[Forge] Spielmodus: eigene Assets nur nach Kartenbedarf – " + needs + ".");
            using (BuildClock.Step("eigene Bundles"))
            {
                foreach (var (id, file) in PlanBundles(mapDir, needs))
                    LoadBundle(id, file);
                // Was in diesem Durchgang niemand liefert, bleibt nicht aus einem früheren stehen.
                if (needs != null) DropUnprovided(needs.Bundles);
            }
            using (BuildClock.Step("eigene Modelle"))
            try { ModelLibrary.LoadAll(mapDir, needs?.Models); }
            catch (Exception e) { Plugin.Log.LogError("[Forge] Eigene Modelle: " + e); }

            using (BuildClock.Step("eigene Items"))
            try { Items.CustomItems.LoadAll(mapDir, needs?.Items); }
            catch (Exception e) { Plugin.Log.LogError("[Forge] Eigene Items: " + e); }

            string leftover = TextureResolver.EndPass();
            if (leftover != null) Plugin.Log.LogInfo("[Forge] " + leftover + ".");

            if (Loaded.Count > 0)
                Plugin.Log.LogInfo($"[Forge] Eigene Assets: {PrefabCount} Prefabs aus {Loaded.Count} Bundle(s): "
                                 + string.Join(", ", Loaded.Values.Select(e => e.Id + " (" + e.Prefabs.Count + ")")));
        }

        /// <summary>
        /// Die Bundle-Dateien in Ladereihenfolge – liefern zwei Orte dasselbe
        /// Bundle, gilt das erste. Der Kartenordner hat Vorrang, innerhalb
        /// eines Ordners gilt die Namensordnung.
        /// </summary>
        internal static System.Collections.Generic.List<(string id, string file)> PlanBundles(string mapDir, MapNeeds needs)
        {
            Chosen.Clear();
            var roots = new List<string>();
            // The map's own assets folder is listed before the library, so a bundle shipped with
            // the map takes precedence.
            if (!string.IsNullOrEmpty(mapDir)) roots.Add(Path.Combine(mapDir, "assets"));
            roots.Add(LibraryDir);
            var backing = new List<(string id, string file)>();
            foreach (string dir in roots)
            {
                if (!Directory.Exists(dir)) continue;
                // Ordinal sorting keeps the load order the same across machines and cultures,
                // which matters because the first file for an id wins.
                foreach (string file in Directory.GetFiles(dir, "*.bundle").OrderBy(f => f, StringComparer.Ordinal))
                {
                    // The id is the lowercased file name, so "Rocks.bundle" and "rocks.bundle" in
                    // two folders compete for the same id.
                    string id = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                    if (needs != null && !needs.Bundles.Contains(id)) continue;
                    backing.Add((id, file));
                }
            }
            return backing;
        }

        private static readonly System.Collections.Generic.HashSet<string> Chosen
            = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Ein Bundle laden – es merkt die Datei und prüft beim nächsten Mal,
        /// ob es dieselbe ist. Damit entsteht keines doppelt (eines aus dem
        /// Kartenordner lag zuvor zusätzlich in der Bibliothek), und eine
        /// geänderte Bibliothek greift ohne Neustart.
        /// </summary>
        internal static bool LoadBundle(string id, string file)
        {
            // Chosen is cleared only by PlanBundles, so a second call for the same id in one pass
            // returns early and the first location found stays in effect.
            if (Chosen.Contains(id)) return false;       // dieser Durchgang schon geprüft

            // A bundle loaded in an earlier pass is reused only when path and size-plus-timestamp
            // both match; otherwise it is unloaded and read again.
            if (Loaded.TryGetValue(id, out var prior))
            {
                bool same = SameFile(prior.File, file);
                if (same && prior.Stamp == StampOf(file))
                { Chosen.Add(id); return false; }        // unverändert geladen
                Plugin.Log.LogInfo("[Forge] Bundle '" + id + "': "
                    + (same ? "Datei geändert" : "andere Datei als bisher (" + prior.File + ")")
                    + " – wird neu geladen.");
                // Unloading with false keeps objects already instantiated from the bundle alive;
                // only the bundle handle is released.
                if (prior.Handle != null) prior.Handle.Unload(unloadAllLoadedObjects: false);
                Loaded.Remove(id);
            }
            using (BuildClock.Step("Bundle " + id)) Load(id, file);
            // Only a bundle that actually loaded is marked as chosen, so a failed load can still
            // be dropped by DropUnprovided.
            if (Loaded.ContainsKey(id)) Chosen.Add(id);
            NetKeepAlive.Pump(false);
            return true;
        }

        /// <summary>
        /// Bundles, die die Karte braucht, die aber in diesem Durchgang weder
        /// Kartenordner noch Bibliothek liefern, werden <b>entladen</b> statt
        /// aus einem früheren Durchgang weiterbenutzt.
        /// </summary>
        private static void DropUnprovided(ISet<string> needed)
        {
            // ToList takes a snapshot first, since entries are removed from Loaded inside the
            // loop.
            foreach (string id in Loaded.Keys.Where(i => needed.Contains(i) && !Chosen.Contains(i)).ToList())
            {
                var gone = Loaded[id];
                Plugin.Log.LogWarning("[Forge] Bundle '" + id + "': Die Karte braucht es, aber weder Kartenordner noch Bibliothek"
                    + " liefern es – das Bundle aus einem früheren Durchgang (" + gone.File + ") wird nicht benutzt.");
                if (gone.Handle != null) gone.Handle.Unload(unloadAllLoadedObjects: false);
                Loaded.Remove(id);
            }
        }

        private static string StampOf(string file)
        {
            try
            {
                var fi = new FileInfo(file);
                // Example: a 2048-byte file yields "2048:<ticks>"; a missing or unreadable file
                // yields an empty stamp, which never matches a real one.
                return fi.Exists ? fi.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + fi.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
            }
            catch { return ""; }
        }

        private static bool SameFile(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Full paths are compared so that relative and absolute spellings of one file count as
            // the same; if resolving fails, the raw strings are compared.
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        private static void Load(string id, string file)
        {
            try
            {
                // The stamp is taken before reading, so a file changed during loading is detected
                // as different on the next pass.
                string stamp = StampOf(file);
                // The bundle is read from memory, so the file is not held open and can be replaced
                // while the game runs.
                var bundle = AssetBundle.LoadFromMemory(File.ReadAllBytes(file));
                if (bundle == null)
                {
                    Plugin.Log.LogWarning($"[Forge] Bundle '{file}' ließ sich nicht laden (falsche Unity-Version oder beschädigt).");
                    return;
                }
                var entry = new Entry { Id = id, File = file, Stamp = stamp, Handle = bundle };

                // Sortiert: die Reihenfolge der Prefabs im Editor und in den
                // Karten darf nicht von der Reihenfolge im Bundle abhängen.
                var prefabs = bundle
                    .LoadAllAssets<GameObject>()
                    .Where(p => p != null && p.transform.parent == null)
                    .Select((p, i) => (name: p.name, prefab: p, i))
                    .ToList();
                prefabs.Sort((a, b) =>
                {
                    int c = string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase);
                    // Names equal when ignoring case are ordered ordinally, and exact duplicates
                    // keep their original bundle position.
                    if (c == 0) c = string.CompareOrdinal(a.name, b.name);
                    return c != 0 ? c : a.i.CompareTo(b.i);   // gleicher Name: fester Platz
                });
                foreach (var (name, prefab, _) in prefabs)
                {
                    Prepare(prefab);
                    entry.Prefabs.Add((name, prefab));
                }

                // Die Materialien des Bundles werden gemerkt – für die Zuordnung
                // Material → Bundle und zum Ausblenden nicht gewählter Bundles.
                foreach (var mat in bundle.LoadAllAssets<Material>())
                {
                    if (mat == null) continue;
                    entry.Materials.Add(mat);
                    // Material names are global: a later bundle with a material of the same name
                    // takes over the mapping.
                    lock (KnownBundleMaterials) KnownBundleMaterials[mat.name] = id;
                }
                // The entry is registered only after all prefabs and materials were read, so an
                // exception leaves no partial entry.
                Loaded[id] = entry;
            }
            catch (Exception e) { Plugin.Log.LogError($"[Forge] Bundle '{file}': {e.Message}"); }
        }

        internal static void Reload()
        {
            foreach (var e in Loaded.Values)
                if (e.Handle != null) e.Handle.Unload(unloadAllLoadedObjects: false);
            Loaded.Clear();
            ModelLibrary.Reload();
            LoadAll(_lastMapDir); // zuletzt auch die eigenen Items mit-neu einlesen
            PrefabCatalog.RegisterAssets();
        }

        internal static void RegisterInto(Action<string, GameObject, string> register)
        {
            foreach (var entry in Loaded.Values)
                foreach (var (name, prefab) in entry.Prefabs)
                    register(Prefix + entry.Id + "/" + name, prefab, Biome);
        }

        /// <summary>
        /// Bereitet ein Prefab vor: Ebene „Terrain“, ein MeshCollider für jedes
        /// Mesh ohne Collider, und Shader, die das Spiel nicht kennt, werden
        /// umgestellt.
        /// </summary>
        private static void Prepare(GameObject prefab)
        {
            // NameToLayer returns -1 if the layer does not exist; then the prefab's own layers are
            // kept.
            int terrain = LayerMask.NameToLayer("Terrain");
            foreach (var tr in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (terrain >= 0) tr.gameObject.layer = terrain;
                var mf = tr.GetComponent<MeshFilter>();
                // Only meshes without any collider get one, so colliders shipped in the bundle
                // stay untouched.
                if (mf != null && mf.sharedMesh != null && tr.GetComponent<Collider>() == null)
                {
                    var mc = tr.gameObject.AddComponent<MeshCollider>();
                    mc.sharedMesh = mf.sharedMesh;   // konvex aus → begehbar
                }
            }
            foreach (var ren in prefab.GetComponentsInChildren<Renderer>(true))
                foreach (var mat in ren.sharedMaterials)
                    if (mat != null) RemapShader(mat);
        }

        private static readonly Dictionary<string, Shader> ShaderCache = new Dictionary<string, Shader>();

        /// <summary>Stellt den Shader eines Bundle-Materials auf einen um, den
        /// das Spiel kennt: eigene Shader auf URP, Standard- und Legacy-Shader
        /// auf URP/Lit; die Grundwerte werden dabei übernommen.</summary>
        private static void RemapShader(Material material)
        {
            if (material.shader == null) return;
            string n = material.shader.name;
            if (!ShaderCache.TryGetValue(n, out Shader target))
            {
                // Lookups are cached per shader name, including failed ones (null), so Shader.Find
                // runs once per name.
                target = n == "LorviNex/Lit" ? Shader.Find("Universal Render Pipeline/Lit")
                       : n == "LorviNex/Unlit" ? Shader.Find("Universal Render Pipeline/Unlit")
                       : Shader.Find(n);
                // Standard, legacy and Autodesk shaders that the game lacks fall back to URP/Lit.
                if (target == null && (n == "Standard" || n.StartsWith("Legacy Shaders/", StringComparison.Ordinal) || n.StartsWith("Autodesk", StringComparison.Ordinal)))
                    target = Shader.Find("Universal Render Pipeline/Lit");
                ShaderCache[n] = target;
            }
            if (target == null || target == material.shader) return;
            // Only foreign shaders have their values copied; the plugin's own shaders already use
            // the URP property names.
            bool stripped = n != target.name && !n.StartsWith("LorviNex/", StringComparison.Ordinal);
            // Values are read before the shader switch, because after it the old property names
            // may no longer exist.
            var tex = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
            var col = material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white;
            float gloss = material.HasProperty("_Glossiness") ? material.GetFloat("_Glossiness") : 0.5f;
            float metal = material.HasProperty("_Metallic") ? material.GetFloat("_Metallic") : 0f;
            material.shader = target;
            // Bei einem fremden Shader die Standardwerte auf die URP-Namen übertragen.
            if (stripped)
            {
                if (tex != null && material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", tex);
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", col);
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", gloss);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metal);
            }
        }

        /// <summary>
        /// Die Ids aller Bundles, deren Prefabs die Karte in Props oder
        /// Füllungen benutzt.
        /// </summary>
        internal static System.Collections.Generic.HashSet<string> UsedBundles(LorviNex.Format.PeakMap map)
        {
            var ids = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Take(string name)
            {
                if (!IsAsset(name)) return;
                string rest = name.Substring(Prefix.Length);
                int slash = rest.IndexOf('/');
                // A name without a slash, or starting with one, yields no bundle id.
                if (slash > 0) ids.Add(rest.Substring(0, slash).ToLowerInvariant());
            }
            foreach (var prop in map.Props) Take(prop.Prefab);
            foreach (var scatter in map.Scatters)
                foreach (string p in scatter.Prefabs ?? Array.Empty<string>()) Take(p);
            return ids;
        }

        /// <summary>
        /// Gleicht die Bundle-Liste der Karte ab: nicht mehr benutzte fallen
        /// heraus, benutzte werden in den Kartenordner kopiert und mit Pfad,
        /// Prüfsumme und Prefabs eingetragen. Gibt Hinweise zurück oder null.
        /// </summary>
        internal static string SyncMap(LorviNex.Format.PeakMap map, string mapDir)
        {
            var used = UsedBundles(map);
            map.Assets ??= new List<LorviNex.Format.AssetSpec>();
            // Specs whose bundle the map no longer uses are removed, even when no bundle is used
            // at all.
            map.Assets.RemoveAll(a => !used.Contains(a.Id));
            if (used.Count == 0) return null;

            var notes = new List<string>();
            string libDir = Path.Combine(mapDir, "assets");
            foreach (string id in used.OrderBy(x => x, StringComparer.Ordinal))
            {
                if (!Loaded.TryGetValue(id, out var entry))
                {
                    notes.Add("Bundle „" + id + "“ ist nicht geladen – die Karte verweist darauf, aber die Datei fehlt.");
                    continue;
                }
                string target = Path.Combine(libDir, id + ".bundle");
                try
                {
                    // A bundle already loaded from this map's assets folder is not copied onto
                    // itself.
                    if (!string.Equals(Path.GetFullPath(entry.File), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                    {
                        Directory.CreateDirectory(libDir);
                        // The copy is skipped when the target already has the same content; the
                        // hash of the source is cached in the entry.
                        if (!File.Exists(target) || Hash(target) != entry.Sha256)
                        { File.Copy(entry.File, target, true); notes.Add(Loc.Tr(string.Format("„{0}.bundle“ in den Kartenordner kopiert ({1} KB).",id,new FileInfo(target).Length/1024),string.Format("Copied “{0}.bundle” into the map folder ({1} KB).",id,new FileInfo(target).Length/1024))); }
                    }
                }
                catch (Exception e) { notes.Add("„" + id + "“ konnte nicht kopiert werden: " + e.Message); }

                var spec = map.Assets.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
                if (spec == null) { spec = new LorviNex.Format.AssetSpec { Id = id }; map.Assets.Add(spec); }
                // The path is stored relative to the map folder with forward slashes and is
                // written even if the copy above failed.
                spec.File = "assets/" + id + ".bundle";
                spec.Sha256 = entry.Sha256;
                spec.Prefabs = entry.Prefabs.Select(p => p.name).ToArray();
            }
            return notes.Count > 0 ? string.Join(" ", notes) : null;
        }

        internal static string Hash(string file)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
