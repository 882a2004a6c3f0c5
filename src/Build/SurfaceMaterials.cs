/*
 * Builds and caches surface materials for building parts: it resolves a material value (a game
 * material name or "custom:name") into a Material, builds a separate instance for each named
 * custom definition of the map, and swaps the surface slots of a placed instance to the target.
 * For custom materials whose shader reads UVs, Apply copies the affected meshes and gives them UVs
 * in world meters. Several static caches are keyed by shader, material, prefab and definition and
 * shared by all calls. Custom builds are registered in Made, which IsSurface, GroundEquivalent,
 * IsCustomImage and Apply consult. The two catalog methods turn the loaded game catalog and the
 * map's material list into picker rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Oberflächenmaterialien für Bauteile: Spielmaterialien mit kachelndem Shader und die eigenen,
    /// in der Karte benannten Materialien ("custom:name"). Eigene Materialien sind immer eigene
    /// Instanzen, nie das Originalmaterial. Dazu die Kataloge für die Wähler des Inspektors.
    /// </summary>
    internal static class SurfaceMaterials
    {
        /// <summary>Material-Schlüssel der eigenen Liste in einer Architektur-Nutzung: custom:&lt;name&gt;.</summary>
        internal const string CustomPrefix = "custom:";

        /// <summary>
        /// Shader kinds as stored in ShaderKind: NONE is any shader named in neither set, and such
        /// materials never appear in the game catalog.
        /// </summary>
        private const int NONE = 0;
        private const int TRIPLANAR = 1;
        private const int UV = 2;

        /// <summary>
        /// Rebuilt by GameEntries only when _gameCatalog no longer matches MaterialCatalog.Version;
        /// otherwise the same list instance is returned.
        /// </summary>
        private static List<Entry> _game;   // alle Spielmaterialien, einmal aus dem Katalog gebaut

        /// <summary>
        /// Maps a group key to its localized heading via Loc.Tr (German, English); an unknown key
        /// is returned unchanged and null becomes an empty string.
        /// </summary>
        internal static string GroupLabel(string group)
        {
            switch (group)
            {
                case "fels": return Loc.Tr("Fels", "Rock");
                case "wueste": return Loc.Tr("Sand & Wüste", "Sand & desert");
                case "schnee": return Loc.Tr("Schnee & Eis", "Snow & ice");
                case "vulkan": return Loc.Tr("Vulkan & Basalt", "Volcano & basalt");
                case "wald": return Loc.Tr("Wald & Sumpf", "Forest & swamp");
                case "tempel": return Loc.Tr("Tempel & versteinert", "Temple & petrified");
                case "weitere": return Loc.Tr("Weitere Spieltexturen", "More game textures");
                case "eigene": return Loc.Tr("Eigene", "Custom");
                default: return group ?? "";
            }
        }

        /// <summary>
        /// Matched ordinally and case-sensitively against the exact shader name; a shader named in
        /// neither set counts as NONE.
        /// </summary>
        private static readonly HashSet<string> TriplanarShaders = new HashSet<string>(StringComparer.Ordinal)
        { "W/Peak_Rock", "W/Peak_Ice", "W/Peak_Petrified_Rock" };

        private static readonly HashSet<string> UvShaders = new HashSet<string>(StringComparer.Ordinal)
        { "W/Peak_Standard", "Lava", "LavaStream", "SandSlide" };

        // Wörter, die trotz tri-planarem Shader Pflanzen sind — keine Oberfläche.
        private static readonly string[] NotSurface = { "thorn", "yuzu", "tree", "pine", "fungus", "shroom", "foliage", "vine" };

        // Namen, die trotz tri-planarem Shader in keine Gesteinsgruppe gehören.
        private static readonly string[] NotRockLook = { "plane", "boat", "redwood", "wood" };

        // Die festen Kategorien; die Reihenfolge ist die der Anzeige.
        internal static readonly string[] Groups = { "fels", "wueste", "schnee", "vulkan", "wald", "tempel", "weitere", "eigene" };
        /// <summary>
        /// The row order decides ties, because GroupOf returns the first matching row: a name
        /// containing both "ice" and "sand" lands in "schnee", since that row is checked first.
        /// </summary>
        private static readonly (string[] words, string group)[] GroupWords =
        {
            (new[] { "snow", "ice", "cold" }, "schnee"),
            (new[] { "volcano", "basalt", "magma", "lava" }, "vulkan"),
            (new[] { "desert", "sand", "salt", "redrock", "harbor", "dolo" }, "wueste"),
            (new[] { "forest", "swamp" }, "wald"),
            (new[] { "temple", "petrified", "grave", "effigy", "brick", "tomb" }, "tempel"),
        };

        /// <summary>
        /// Caches keyed by Unity objects: the kind of each shader, the base each built material was
        /// copied from, the IsSurface result per material and the HasSurface result per prefab;
        /// entries are never invalidated here.
        /// </summary>
        private static readonly Dictionary<Shader, int> ShaderKind = new Dictionary<Shader, int>();
        private static readonly Dictionary<Material, Material> MadeFrom = new Dictionary<Material, Material>();
        private static readonly Dictionary<Material, bool> SurfaceCache = new Dictionary<Material, bool>();
        private static readonly Dictionary<GameObject, bool> HasCache = new Dictionary<GameObject, bool>();
        /// <summary>
        /// Shared buffers that HasSurface refills on each call, so no lists are allocated per call.
        /// </summary>
        private static readonly List<Renderer> ScanRenderers = new List<Renderer>();
        private static readonly List<Material> ScanSlots = new List<Material>();

        /// <summary>
        /// Classifies a shader by name once and then answers from ShaderKind; a null shader is NONE
        /// and is not cached.
        /// </summary>
        private static int KindOf(Shader shader)
        {
            if (shader == null) return NONE;
            if (ShaderKind.TryGetValue(shader, out var kind)) return kind;
            var name = shader.name;
            kind = TriplanarShaders.Contains(name) ? TRIPLANAR : UvShaders.Contains(name) ? UV : NONE;
            ShaderKind[shader] = kind;
            return kind;
        }

        internal static bool IsTriplanar(Material m) => m != null && KindOf(m.shader) == TRIPLANAR;

        /// <summary>
        /// Dieses Material liest UV-Koordinaten am Netz, ist also nicht tri-planar. Ist ein eigenes
        /// Ersatzmaterial so ein UV-Material, wird das Netz in Metern adressiert; bei tri-planarem
        /// Ersatz entfällt das.
        /// </summary>
        internal static bool NeedsUv(Material m) => m != null && KindOf(m.shader) != TRIPLANAR;

        /// <summary>
        /// Das Grundmaterial, aus dem ein eigenes Material gebaut wurde.
        /// known=false: nicht von uns gebaut → Aufrufer entscheidet selbst.
        /// null bei known=true: ohne Grundmaterial gebaut.
        /// </summary>
        internal static Material GroundEquivalent(Material m, out bool known)
        {
            // known is true only for materials in Made; those built from Primitives.BaseMaterial
            // have no MadeFrom entry, so they return null with known set to true.
            known = m != null && Made.Contains(m);
            return known && MadeFrom.TryGetValue(m, out var gm) ? gm : null;
        }

        /// <summary>Ein von uns gebautes Material, das am Netz UVs will.</summary>
        internal static bool IsCustomImage(Material m) => m != null && Made.Contains(m) && NeedsUv(m);

        /// <summary>
        /// Every material returned by MakeCustom is added here; membership is what marks a material
        /// as built here.
        /// </summary>
        private static readonly HashSet<Material> Made = new HashSet<Material>();

        /// <summary>Katalogversion, zu der <see cref="_game"/> gebaut wurde.</summary>
        private static int _gameCatalog = -1;

        /// <summary>Was als Überschrift am Katalogeintrag kommt: echter Name →
        /// handliche Etikette (ohne M_-Präfix, ohne Unterstriche).</summary>
        private static string PickLabel(string name) =>
            (name.StartsWith("M_", StringComparison.Ordinal) ? name.Substring(2) : name).Replace("_", " ");

        /// <summary>Pflanzen und Pilze tragen oft Gesteins-Shader — aber sind kein Bodenmaterial.</summary>
        private static bool NameIsPlant(string name)
        {
            // Case-insensitive substring test, e.g. "M_PineBark" contains "pine" and counts as a
            // plant.
            var n = name.ToLowerInvariant();
            foreach (var w in NotSurface)
                if (n.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// Same lowercase substring test as NameIsPlant, but against the given word list.
        /// </summary>
        private static bool NameHas(string name, string[] words)
        {
            var n = name.ToLowerInvariant();
            foreach (var w in words)
                if (n.Contains(w)) return true;
            return false;
        }

        /// <summary>Ist dieses Material eine Oberfläche, die verkleidet werden darf?</summary>
        internal static bool IsSurface(Material m)
        {
            if (m == null) return false;
            // The answer is cached per material on first use, so a material is classified only
            // once per session.
            if (SurfaceCache.TryGetValue(m, out var cached)) return cached;
            // Selbst gebaute Materialien sind immer Oberfläche, egal welchen Shader sie tragen.
            bool result = Made.Contains(m) || RockLook.IsRockMaterial(m) || (IsTriplanar(m) && !NameIsPlant(m.name));
            SurfaceCache[m] = result;
            return result;
        }

        /// <summary>Trägt ein Bauteil überhaupt eine Oberfläche zum Verkleiden? Das Ergebnis
        /// hängt nur am Prefab, also wird es einmal berechnet und gemerkt.</summary>
        internal static bool HasSurface(GameObject prefab)
        {
            // Searches inactive children too and stops at the first surface slot found; a false
            // result is cached as well.
            if (prefab == null) return false;
            if (HasCache.TryGetValue(prefab, out var cached)) return cached;
            var found = false;
            // Gemeinsame Scan-Puffer, damit kein Aufruf neue Listen anlegt.
            prefab.GetComponentsInChildren(true, ScanRenderers);
            foreach (Renderer r in ScanRenderers)
            {
                // Only mesh and skinned mesh renderers count; particle, line and other renderers
                // are ignored.
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                r.GetSharedMaterials(ScanSlots);
                foreach (var m in ScanSlots)
                    if (IsSurface(m)) { found = true; break; }
                if (found) break;
            }
            HasCache[prefab] = found;
            return found;
        }

        // ---------------------------------------------------- eigene Texturen

        internal static bool IsCustom(string value) => value != null && value.StartsWith(CustomPrefix, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The prefix check ignores case, and the rest is trimmed, e.g. "Custom: Moss " yields
        /// "Moss"; a value without the prefix yields null.
        /// </summary>
        internal static string CustomName(string value) => IsCustom(value) ? value.Substring(CustomPrefix.Length).Trim() : null;

        /// <summary>
        /// Fallback order: the explicit map, then the runtime generator's active map, then the
        /// editor session's map.
        /// </summary>
        private static PeakMap MapOr(PeakMap map) => map ?? RuntimeGenerator.ActiveMap ?? EditorSession.Map;

        /// <summary>Der benannte Eintrag der eigenen Liste der Karte — erst exakt, dann ohne
        /// Beachtung der Groß-/Kleinschreibung; null, wenn er fehlt.</summary>
        internal static MaterialDefSpec Def(string name, PeakMap map = null)
        {
            var list = MapOr(map)?.Materials;
            if (list == null || string.IsNullOrWhiteSpace(name)) return null;
            // Exact lookup on the trimmed name first; the loop below then accepts any key that
            // differs only in case, and the first such key in enumeration order wins.
            if (list.TryGetValue(name.Trim(), out var d)) return d;
            foreach (var pair in list)
                if (string.Equals(pair.Key, name.Trim(), StringComparison.OrdinalIgnoreCase)) return pair.Value;
            return null;
        }

        /// <summary>Stein, Kante, Platte, Bodenstein: "custom:name" wird das eigene Material gebaut,
        /// alles andere Nachschlage oder null für roh lassen.</summary>
        internal static Material Resolve(string value, PeakMap map = null, BuildReport report = null, string id = null)
        {
            // An empty value or "original" (any case) means leave the part's material as it is,
            // signalled by null.
            if (string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "original", StringComparison.OrdinalIgnoreCase)) return null;
            value = value.Trim();
            if (IsCustom(value))
            {
                var name = CustomName(value);
                var def = Def(name, map);
                // A custom key with no definition warns with the part id and leaves the part as it
                // is.
                if (def == null) { report?.Warn($"'{id}': eigenes Material '{name}' fehlt in materials."); return null; }
                return MakeCustom(name, def, report, id);
            }
            // Any other value is taken as a game material name; a miss is reported but still
            // returns null.
            var m = RockLook.Find(value);
            if (m == null) report?.Warn($"'{id}': Material '{value}' nicht im Spiel geladen.");
            return m;
        }

        /// <summary>Alle von uns gebauten eigenen Materialien.</summary>
        internal static IEnumerable<Material> ForgeMade => Made;

        private static readonly Dictionary<string, Material> CustomCache = new Dictionary<string, Material>();

        private static Material MakeCustom(string name, MaterialDefSpec def, BuildReport report, string id)
        {
            Texture2D tex = null;
            // The texture is loaded before the cache lookup because its instance id is part of the
            // key.
            if (!string.IsNullOrWhiteSpace(def.Texture))
            {
                tex = LookApplier.LoadTexture(def.Texture, out var tried);
                if (tex == null) report?.Warn($"'{id}': Textur '{def.Texture}' für Material '{name}' nicht gefunden (gesucht: {tried}).");
            }
            // The key combines name, the whole definition serialized to JSON and the texture id (0
            // without texture), e.g. "moss|{…}|0"; changing any field of the definition yields a
            // new key and a new instance.
            var key = name + "|" + JsonConvert.SerializeObject(def) + "|" + (tex != null ? tex.GetInstanceID() : 0);
            // The null check also catches a cached material that Unity has destroyed, which then
            // gets rebuilt.
            if (CustomCache.TryGetValue(key, out var cached) && cached != null) return cached;

            // Der optionale Klang: das neue Material trägt den Namen des genannten Spielmaterials.
            var sound = !string.IsNullOrWhiteSpace(def.Sound) ? def.Sound.Trim() : null;

            Material mat;
            if (!string.IsNullOrWhiteSpace(def.Base))
            {
                // An unknown base falls back to M_Rock; only if that is missing too is the build
                // abandoned.
                var baseMat = RockLook.Find(def.Base.Trim()) ?? RockLook.Find("M_Rock");
                if (baseMat == null) { report?.Warn($"'{id}': Grundmaterial '{def.Base}' für '{name}' nicht geladen."); return null; }
                // A copy of the base, so the game's own material stays untouched.
                mat = new Material(baseMat);
                // The sound material's real name, or the sound text as written when it is not
                // loaded; without sound the base's name.
                mat.name = sound != null ? (RockLook.Find(sound)?.name ?? sound) : baseMat.name;
                MadeFrom[mat] = baseMat;
                // Only a parseable color tints; an empty or invalid color leaves the base colors
                // unchanged.
                if (LookApplier.TryParse(def.Color, out var tint)) Tint(mat, tint);
                // Kopf-Farbe: der Streifen oben; "none" stellt ihn ab.
                if (!string.IsNullOrWhiteSpace(def.Top))
                {
                    // "none" (any case) switches the top stripe off through both float properties
                    // and the shader keyword.
                    if (string.Equals(def.Top.Trim(), "none", StringComparison.OrdinalIgnoreCase))
                    {
                        SetF(mat, "_UseTopColor", 0f); SetF(mat, "_TopColorAmount", 0f);
                        mat.DisableKeyword("_USETOPCOLOR_ON");
                    }
                    else if (LookApplier.TryParse(def.Top, out var top))
                    {
                        // A parsed top color turns the stripe on; _TopColor keeps its alpha, while
                        // _TopColor1 and _TopColor2 get at least 0.5, e.g. 0.2 becomes 0.5 and 0.8
                        // stays 0.8.
                        SetF(mat, "_UseTopColor", 1f); SetF(mat, "_TopColorAmount", 1f);
                        mat.EnableKeyword("_USETOPCOLOR_ON");
                        foreach (var p in new[] { "_TopColor", "_TopColor1", "_TopColor2" })
                            if (mat.HasProperty(p))
                            {
                                var keep = mat.GetColor(p).a;
                                mat.SetColor(p, new Color(top.r, top.g, top.b, p == "_TopColor" ? keep : Mathf.Max(keep, 0.5f)));
                            }
                    }
                }
                // The texture lands only in _Texture1; a base shader without that property ignores
                // it silently.
                if (tex != null && mat.HasProperty("_Texture1")) mat.SetTexture("_Texture1", tex);
                // Scale defaults to 1 and is clamped to 0.05–20; the world scale properties are
                // divided by it, so scale 2 halves them, and a scale of about 1 changes nothing.
                var scale = Mathf.Clamp(def.Scale ?? 1f, 0.05f, 20f);
                if (!Mathf.Approximately(scale, 1f))
                    foreach (var p in new[] { "_GlobalWorldScale", "_TriplanarScale" })
                        if (mat.HasProperty(p)) mat.SetFloat(p, mat.GetFloat(p) / scale);
            }
            else
            {
                // Without a base, a loaded texture is required, since there is nothing else to
                // show.
                if (tex == null)
                {
                    report?.Warn($"'{id}': Material '{name}' hat weder base noch eine ladbare texture.");
                    return null;
                }
                // A copy of the primitive base material carries the image; it is named after the
                // sound material, falling back to M_Rock.
                mat = new Material(Primitives.BaseMaterial);
                mat.name = RockLook.Find(sound ?? "M_Rock")?.name ?? "M_Rock";
                // Tiling defaults to 4 and is at least 0.05; the texture scale is its inverse, so
                // with UVs in meters from ProjectMeters tiling 4 gives 0.25 and one repeat every 4
                // m.
                var tile = Mathf.Max(0.05f, def.Tiling ?? 4f);
                if (mat.HasProperty("_BaseMap")) { mat.SetTexture("_BaseMap", tex); mat.SetTextureScale("_BaseMap", new Vector2(1f / tile, 1f / tile)); }
                var col = LookApplier.TryParse(def.Color, out var c) ? c : Color.white;
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", col);
                // Smoothness defaults to 0.1 and is clamped to 0–1; metallic is always set to 0.
                if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", Mathf.Clamp01(def.Smoothness ?? 0.1f));
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            }

            // Rohe Shader-Werte aus set, für jeden Shader.
            if (def.Set != null) SetRaw(mat, def.Set, report, id);

            // Registered only after all settings, including the raw set values, which were applied
            // last and so override earlier steps.
            Made.Add(mat);
            CustomCache[key] = mat;
            return mat;
        }

        /// <summary>
        /// Multiplies RGB per channel and keeps alpha, e.g. (0.8, 0.8, 0.8) tinted by (1, 0.5, 0.5)
        /// becomes (0.8, 0.4, 0.4).
        /// </summary>
        private static void Tint(Material m, Color tint)
        {
            foreach (var p in new[] { "_BaseColor", "_Color1", "_Color2", "_Color3", "_Color4", "_Color" })
            {
                if (!m.HasProperty(p)) continue;
                var c = m.GetColor(p);
                m.SetColor(p, new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a));
            }
        }

        /// <summary>
        /// Sets a float only where the shader has the property; missing ones are skipped without a
        /// warning.
        /// </summary>
        private static void SetF(Material m, string p, float v) { if (m.HasProperty(p)) m.SetFloat(p, v); }

        /// <summary>
        /// Writes raw shader values by JSON type: numbers and booleans as floats, parseable strings
        /// as colors, arrays as vectors.
        /// </summary>
        private static void SetRaw(Material m, Dictionary<string, JToken> set, BuildReport report, string id)
        {
            foreach (var pair in set)
            {
                if (string.IsNullOrWhiteSpace(pair.Key) || pair.Value == null) continue;
                // An unknown property warns with the shader's name and is skipped.
                if (!m.HasProperty(pair.Key)) { report?.Warn($"'{id}': Shader '{m.shader.name}' kennt '{pair.Key}' nicht."); continue; }
                var v = pair.Value;
                if (v.Type == JTokenType.Float || v.Type == JTokenType.Integer) { m.SetFloat(pair.Key, v.Value<float>()); continue; }
                if (v.Type == JTokenType.Boolean) { m.SetFloat(pair.Key, v.Value<bool>() ? 1f : 0f); continue; }
                // A string that does not parse as a color falls through and is ignored without a
                // warning.
                if (v.Type == JTokenType.String && LookApplier.TryParse(v.Value<string>(), out var c)) { m.SetColor(pair.Key, c); continue; }
                if (v.Type == JTokenType.Array)
                {
                    // Up to four numbers become a vector with zeros for missing parts, e.g. [1, 2]
                    // gives (1, 2, 0, 0); further elements are ignored.
                    var a = v.Select(x => x.Value<float>()).ToArray();
                    m.SetVector(pair.Key, new Vector4(a.Length > 0 ? a[0] : 0f, a.Length > 1 ? a[1] : 0f, a.Length > 2 ? a[2] : 0f, a.Length > 3 ? a[3] : 0f));
                }
            }
        }

        /// <summary>Beim Laden einer anderen Karte: eigene Instanzen haben der Sitzung gehört.</summary>
        internal static void ClearCustom() => CustomCache.Clear();

        // ------------------------------------------------ Anwendung auf Bauteile

        /// <summary>Ersetzt alle Oberflächen einer Instanz durch <paramref name="target"/>. Ist das Ziel ein
        /// eigenes UV-Material, werden die betroffenen Netze kopiert und in Metern projiziert.
        /// Rückgabe: Zahl der ersetzten Slots.</summary>
        internal static int Apply(GameObject instance, Material target, RockLook.Scan scan = null)
        {
            // Walks all mesh renderers, inactive ones included; skinned renderers are not touched
            // here.
            if (instance == null || target == null) return 0;
            // Only own materials with a UV-reading shader need meshes with meter UVs.
            var overlayAware = Made.Contains(target) && NeedsUv(target);
            int count = 0;
            List<MeshFilter> copies = null;
            foreach (var mr in instance.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null) continue;
                var slots = mr.sharedMaterials;
                bool hit = false;
                for (int i = 0; i < slots.Length; i++)
                {
                    // Slots already holding the target are not counted, so applying the same
                    // target again returns 0.
                    if (slots[i] == target) continue;
                    // A given scan decides surfaces in its own way; otherwise the cached IsSurface
                    // is used.
                    if (scan != null ? scan.IsSurface(slots[i]) : IsSurface(slots[i]))
                    {
                        slots[i] = target;
                        hit = true;
                        count++;
                    }
                }
                if (hit)
                {
                    // sharedMaterials hands out a copy of the array, so the edited array must be
                    // assigned back.
                    mr.sharedMaterials = slots;
                    if (overlayAware)
                    {
                        var mf = mr.GetComponent<MeshFilter>();
                        // The list is created lazily, so instances without a hit allocate nothing.
                        if (mf != null) (copies ?? (copies = new List<MeshFilter>())).Add(mf);
                    }
                }
            }
            // Projection runs once, after all renderers, for all hit meshes together.
            if (copies != null) ProjectCopies(instance, copies);
            return count;
        }

        /// <summary>UVs in Metern für die Netze der getroffenen Slots. Ein fremdes Netz wird zuerst kopiert;
        /// die Kopie merkt sich <see cref="ForgeOwnedMeshes"/> am Objekt und räumt sie mit ihm weg.</summary>
        private static void ProjectCopies(GameObject owner, List<MeshFilter> filters)
        {
            // One record per owner, reused across calls.
            var record = owner.GetComponent<ForgeOwnedMeshes>() ?? owner.AddComponent<ForgeOwnedMeshes>();
            foreach (var mf in filters)
            {
                var mesh = mf.sharedMesh;
                // Meshes whose data cannot be read are skipped and keep their UVs.
                if (mesh == null || !mesh.isReadable) continue;
                // A mesh already in the record is this owner's copy and is projected again in
                // place, so repeated Apply calls do not stack copies.
                if (!record.Meshes.Contains(mesh))
                {
                    // The copy replaces the shared mesh only on this filter, so the original mesh
                    // stays as it was.
                    mesh = UnityEngine.Object.Instantiate(mesh);
                    mesh.name = mf.sharedMesh.name + " (Forge-UV)";
                    record.Meshes.Add(mesh);
                    mf.sharedMesh = mesh;
                }
                ProjectMeters(mf, mesh);
            }
        }

        /// <summary>
        /// Projects every readable mesh directly without copying, so every mesh under the object is
        /// changed in place.
        /// </summary>
        internal static void ProjectOwn(GameObject go)
        {
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null && mf.sharedMesh.isReadable) ProjectMeters(mf, mf.sharedMesh);
        }

        /// <summary>
        /// Writes world-space UVs in meters from the current transform; moving the object later
        /// does not update them.
        /// </summary>
        private static void ProjectMeters(MeshFilter filter, Mesh mesh)
        {
            // Projektion in Weltkoordinaten, je Ecke auf die Ebene, die zur Normale am besten passt.
            var tx = filter.transform;
            var verts = mesh.vertices;
            var normals = mesh.normals;
            // Missing or mismatched normals are recalculated on the mesh itself before use.
            if (normals == null || normals.Length != verts.Length)
            {
                mesh.RecalculateNormals();
                normals = mesh.normals;
            }
            var uvs = new Vector2[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                var p = tx.TransformPoint(verts[i]);
                var n = tx.TransformDirection(normals[i]);
                // Absolute normal per axis: a normal of (0, 1, 0) maps to (x, z), (1, 0, 0) to (z,
                // y) and (0, 0, 1) to (x, y).
                var an = new Vector3(n.x < 0 ? -n.x : n.x, n.y < 0 ? -n.y : n.y, n.z < 0 ? -n.z : n.z);
                // bei Gleichstand gewinnt die horizontale Ebene
                uvs[i] = an.y >= an.x && an.y >= an.z ? new Vector2(p.x, p.z)
                       : an.x >= an.z ? new Vector2(p.z, p.y)
                       : new Vector2(p.x, p.y);
            }
            // Both UV channels receive the same projection.
            mesh.uv = uvs;
            mesh.uv2 = uvs;
        }

        // ------------------------------------------------ Kataloge für Wähler

        internal sealed class Entry
        {
            /// <summary>
            /// Value is the key stored in the map (game material name or "custom:key"); Search is
            /// the lowercase text that picker filtering matches against.
            /// </summary>
            internal string Value;
            internal string Label;
            internal string Group;
            internal string Biome;
            internal string Shader;
            internal bool Triplanar;
            internal bool Custom;
            internal string Search;
        }

        /// <summary>Alle Spielmaterialien mit einem kachelnden Shader aus dem geladenen Katalog,
        /// in Gruppen. Sortiert nach Gruppe und Name; wird je Katalogversion einmal gebaut.</summary>
        internal static List<Entry> GameEntries()
        {
            // Reused as long as the catalog version is unchanged.
            if (_game != null && _gameCatalog == MaterialCatalog.Version) return _game;
            var list = new List<Entry>();
            foreach (var name in MaterialCatalog.Names)
            {
                // (Instance)-Kopien und Colorblind-Geschwister doppeln im Wähler nur.
                if (name.EndsWith("(Instance)", StringComparison.Ordinal) ||
                    name.IndexOf("Colorblind", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                var m = MaterialCatalog.Find(name);
                // Skipped unless the material found carries exactly this name.
                if (m == null || !string.Equals(m.name, name, StringComparison.Ordinal)) continue;
                int kind = KindOf(m.shader);
                // Materials whose shader is in neither set do not tile and are left out.
                if (kind == NONE) continue;
                // Plants keep Triplanar = true but get no rock group and no biome.
                bool tri = kind == TRIPLANAR && !NameIsPlant(name);
                // Names from NotRockLook and plants land in "weitere"; all other triplanar names
                // are grouped by GroupOf.
                var group = tri && !NameHas(name, NotRockLook) ? GroupOf(name) : "weitere";
                list.Add(new Entry
                {
                    Value = name,
                    Label = PickLabel(name),
                    Group = group,
                    Biome = tri ? RockLook.BiomeOfMaterial(name) : null,
                    Shader = m.shader.name,
                    Triplanar = kind == TRIPLANAR,
                });
            }
            // Sorted by the display order of Groups, then entries with a biome before those
            // without, then by label ignoring case.
            list.Sort((a, b) =>
            {
                var ga = Array.IndexOf(Groups, a.Group);
                var gb = Array.IndexOf(Groups, b.Group);
                if (ga != gb) return ga.CompareTo(gb);
                if ((a.Biome != null) != (b.Biome != null)) return a.Biome == null ? 1 : -1;
                return string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
            });
            // A null biome concatenates as empty text.
            foreach (var e in list) e.Search = (e.Value + " " + e.Label + " " + e.Group + " " + e.Biome).ToLowerInvariant();
            _game = list;
            _gameCatalog = MaterialCatalog.Version;
            return _game;
        }

        /// <summary>Die benannten eigenen Materialien der Karte als Wählerzeilen mit dem Schlüssel "custom:name".</summary>
        internal static List<Entry> CustomEntries(PeakMap map)
        {
            // Returns an empty list when no map or material list is found.
            var list = new List<Entry>();
            var materials = MapOr(map)?.Materials;
            if (materials == null) return list;
            // Sorted by key ignoring case; null definitions are skipped.
            foreach (var pair in materials.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                var def = pair.Value;
                if (def == null) continue;
                // Entries with a base count as triplanar; texture-only definitions do not.
                var e = new Entry
                {
                    Value = CustomPrefix + pair.Key,
                    Label = string.IsNullOrWhiteSpace(def.Name) ? pair.Key : def.Name,
                    Group = "eigene",
                    Custom = true,
                    Triplanar = !string.IsNullOrWhiteSpace(def.Base),
                };
                e.Search = (e.Value + " " + e.Label + " eigene custom " + def.Base + " " + def.Texture).ToLowerInvariant();
                list.Add(e);
            }
            return list;
        }

        /// <summary>Grobe Gruppe aus dem Namen; ohne Treffer "fels".</summary>
        internal static string GroupOf(string name)
        {
            // First match in GroupWords order, e.g. "M_Basalt_Cliff" gives "vulkan"; no match
            // gives "fels".
            var n = name.ToLowerInvariant();
            foreach (var (words, group) in GroupWords)
                foreach (var w in words)
                    if (n.Contains(w)) return group;
            return "fels";
        }

        /// <summary>
        /// Custom keys show the definition's name, falling back to the key, plus a localized
        /// suffix; other values are labelled by RockLook.
        /// </summary>
        internal static string Label(string value, PeakMap map = null)
        {
            if (IsCustom(value))
            {
                var name = CustomName(value);
                var def = Def(name, map);
                return (def != null && !string.IsNullOrWhiteSpace(def.Name) ? def.Name : name) + Loc.Tr(" (eigen)", " (custom)");
            }
            return RockLook.Label(value);
        }

        /// <summary>Ein noch nicht vergebener Schlüssel: material_1, material_2 …</summary>
        internal static string NewKey(PeakMap map, string stem = "material")
        {
            // Uses only the given map; with a null map or list the first candidate is returned,
            // e.g. with material_1 and Material_2 taken the result is material_3.
            var list = map != null ? map.Materials : null;
            for (int i = 1; ; i++)
            {
                var key = stem + "_" + i;
                if (list == null || !list.Keys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase))) return key;
            }
        }
    }
}
