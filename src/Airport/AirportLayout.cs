/*
 * Builds extra airport pieces from a JSON document into the airport scene and hides listed scene
 * objects, undoing both on every rebuild. Load fills the static Doc from airport.json. Apply
 * empties the root object, re-shows what it hid before, hides the Hidden paths again and runs
 * Build for each piece. Build makes either a primitive or an inactive clone of a scene object,
 * stripping kiosk and network components from clones. Apply runs two frames after the airport
 * scene loads during an active ForgeSession, and Update rebuilds once the root is gone; problems
 * are collected in LastProblems instead of thrown.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Newtonsoft.Json;
using Photon.Pun;
using LorviNex.Editor;
using LorviNex.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LorviNex.Airport;

/// <summary>
/// Der Flughafen-Terminal: zusätzliche Bauteile aus airport.json werden beim Laden der
/// Flughafen-Szene aufgebaut, gelistete Originale ausgeblendet.
/// </summary>
internal sealed class AirportLayout : MonoBehaviour
{
    internal const string SceneName = "Airport";
    internal const string RootName = "LorviNex_Airport";

    /// <summary>
    /// Shared by every static method here; Load replaces the whole object and Save writes it back.
    /// </summary>
    internal static AirportDoc Doc = new AirportDoc();
    /// <summary>
    /// Count of pieces whose Build returned an object in the last Apply; 0 when Apply ran outside
    /// the airport.
    /// </summary>
    internal static int Built { get; private set; }
    /// <summary>
    /// Realtime before which Update skips its check: one second normally, ten seconds after a
    /// failed rebuild.
    /// </summary>
    private float _watchAt;

    internal static string Dir => Path.Combine(EditorSession.MapsRoot(), "_airport");
    internal static string FilePath => Path.Combine(Dir, "airport.json");

    /// <summary>
    /// -1 until the airport scene has been seen once with a real build index.
    /// </summary>
    private static int _airportBuildIndex = -1;

    internal static bool InAirport
    {
        get
        {
            // Nach dem ersten Fund den Build-Index merken und danach nur noch ihn vergleichen.
            var scene = SceneManager.GetActiveScene();
            var build = scene.buildIndex;
            // A scene without a build index (-1) never uses the cached index and falls back to the
            // name test.
            if (_airportBuildIndex >= 0 && build >= 0) return build == _airportBuildIndex;
            var byName = scene.name == SceneName;
            if (byName && build >= 0) _airportBuildIndex = build;
            return byName;
        }
    }

    /// <summary>
    /// Cleared at the start of Apply and filled by hidden-path lookups, Build exceptions, material
    /// and texture misses and Strip.
    /// </summary>
    internal static System.Collections.Generic.List<string> LastProblems { get; } = new();
    /// <summary>
    /// Only objects that Apply itself switched off, so the next Apply re-enables exactly these and
    /// nothing the scene disabled on its own.
    /// </summary>
    private static readonly System.Collections.Generic.List<GameObject> HiddenOriginals = new();
    /// <summary>
    /// Keyed by the full image path, with TextureStamp holding the write time each cached texture
    /// was read at.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Texture2D> TextureCache = new();
    private static readonly System.Collections.Generic.Dictionary<string, DateTime> TextureStamp = new();

    private void Awake()
    {
        SceneManager.sceneLoaded += OnLoaded;
        Load();
    }

    private void OnDestroy() => SceneManager.sceneLoaded -= OnLoaded;

    private void OnLoaded(Scene scene, LoadSceneMode mode)
    {
        // References from the previous scene are dead after a load, so the list starts empty.
        HiddenOriginals.Clear();
        if (scene.name == SceneName && ForgeSession.Active)
            StartCoroutine(ApplyLater());
    }

    /// <summary>
    /// Fehlt im Flughafen während einer Sitzung der Terminal-Aufbau, wird er hier nachgebaut.
    /// </summary>
    private void Update()
    {
        if (Time.realtimeSinceStartup < _watchAt) return;
        _watchAt = Time.realtimeSinceStartup + 1f;
        try
        {
            // Root(false) only looks; the rebuild happens just when the root is missing inside the
            // airport during a session.
            if (!InAirport || !ForgeSession.Active || Root(false) != null) return;
            Load();
            // With no pieces no root is created, so the file is reread each second until pieces
            // appear.
            if (Doc.Pieces.Count == 0) return;
            Apply();
            Plugin.Log.LogInfo($"[Forge] Flughafen-Terminal fehlte – nachgebaut ({Built} Bauteile).");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[Forge] Flughafen-Terminal nachbauen: " + ex.Message);
            _watchAt = Time.realtimeSinceStartup + 10;
        }
    }

    private System.Collections.IEnumerator ApplyLater()
    {
        yield return null;
        yield return null;
        // Building waits two frames after the load; the session is checked again because it may
        // have ended in between.
        if (!ForgeSession.Active) yield break;   // während des Wartens abgereist
        try { Load(); Apply(); }
        catch (Exception ex) { Plugin.Log.LogError($"[Forge] Flughafen-Terminal: {ex}"); }
    }

    // ========================================================================== Datei

    internal static void Load()
    {
        try
        {
            // A missing file, or JSON that deserializes to null, gives an empty document.
            Doc = File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<AirportDoc>(File.ReadAllText(FilePath)) ?? new AirportDoc()
                : new AirportDoc();
            // Lists absent from the JSON come back null; they are set empty so Apply can iterate
            // them.
            Doc.Pieces ??= new();
            Doc.Hidden ??= new();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[Forge] airport.json: " + ex.Message);
            // After a parse error Apply builds nothing and hides nothing.
            Doc = new AirportDoc();
        }
    }

    internal static void Save()
    {
        Directory.CreateDirectory(Dir);
        // The previous file survives as one .bak copy, overwritten on every save.
        if (File.Exists(FilePath)) File.Copy(FilePath, FilePath + ".bak", true);
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(Doc, Formatting.Indented),
            new System.Text.UTF8Encoding(false));
    }

    internal static GameObject Root(bool create)
    {
        var existing = ScenePath.Roots().FirstOrDefault(g => g.name == RootName);
        if (existing != null || !create) return existing;

        var go = new GameObject(RootName);
        SceneManager.MoveGameObjectToScene(go, SceneManager.GetActiveScene());
        return go;
    }

    // ========================================================================= Bauen

    /// <summary>Baut den Terminal neu auf. Alte Forge-Bauteile weg, Hidden-Liste neu behandeln.</summary>
    internal static int Apply()
    {
        LastProblems.Clear();
        if (!InAirport)
        {
            Built = 0;
            return 0;
        }

        var root = Root(true);
        // Children are removed back to front so indices stay valid; DestroyImmediate frees the
        // Forge_ names at once rather than at frame end, before new pieces take them.
        for (var i = root.transform.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(root.transform.GetChild(i).gameObject);
        // Re-enabling first means a path removed from Hidden shows its object again.
        foreach (var go in HiddenOriginals)
            if (go != null) go.SetActive(true);
        HiddenOriginals.Clear();

        foreach (var path in Doc.Hidden)
        {
            var t = ScenePath.Resolve(path);
            if (t == null) { LastProblems.Add("hidden: '" + path + "' nicht gefunden."); continue; }
            // Already inactive objects are not recorded, so no later Apply switches them on.
            if (!t.gameObject.activeSelf) continue;   // bewusst deaktiviert -> nichts zu bergen
            t.gameObject.SetActive(false);
            HiddenOriginals.Add(t.gameObject);
        }

        var built = 0;
        foreach (var piece in Doc.Pieces)
        {
            // A piece that throws is logged as a problem and skipped; the others are still built.
            try { if (Build(piece, root.transform) != null) built++; }
            catch (Exception ex) { LastProblems.Add(piece.Id + ": " + ex.Message); }
        }
        Built = built;
        Plugin.Log.LogInfo($"[Forge] Flughafen-Terminal: {built}/{Doc.Pieces.Count} Bauteile, {HiddenOriginals.Count} Originale ausgeblendet"
            + (LastProblems.Count > 0 ? $", {LastProblems.Count} Problem(e): {string.Join("; ", LastProblems.Take(3))}" : "."));
        return built;
    }

    internal static GameObject Find(string id)
    {
        var root = Root(false);
        if (root == null) return null;
        // Only direct children of the root are searched, by their Forge_ name.
        var t = root.transform.Find("Forge_" + id);
        return t == null ? null : t.gameObject;
    }

    private static GameObject Build(AirportPiece piece, Transform root)
    {
        // The id names the built object, so a piece without one cannot be found later.
        if (string.IsNullOrEmpty(piece.Id)) throw new ArgumentException("Bauteil ohne id.");

        GameObject go;
        string kind;
        if (piece.Source != null && piece.Source.StartsWith("prim:", StringComparison.OrdinalIgnoreCase))
        {
            // "prim:" is five characters, so "prim:Sphere" gives "sphere" and a sphere; any
            // unknown name gives a cube.
            var name = piece.Source.Substring(5).ToLowerInvariant();
            var type = name == "plane" ? PrimitiveType.Plane
                : name == "cylinder" ? PrimitiveType.Cylinder
                : name == "sphere" ? PrimitiveType.Sphere
                : name == "quad" ? PrimitiveType.Quad
                : PrimitiveType.Cube;
            go = GameObject.CreatePrimitive(type);
            if (!string.IsNullOrEmpty(piece.Material))
            {
                // Das Material eines vorhandenen Scene-Objekts übernehmen.
                var src = ScenePath.Resolve(piece.Material);
                // Takes the first Renderer in the resolved object's hierarchy, inactive ones
                // included, and shares its material rather than copying it.
                var renderer = src == null ? null : src.GetComponentInChildren<Renderer>(true);
                if (renderer != null && renderer.sharedMaterial != null)
                    go.GetComponent<Renderer>().sharedMaterial = renderer.sharedMaterial;
                else LastProblems.Add(piece.Id + ": Material-Quelle '" + piece.Material + "' nicht gefunden.");
            }
        }
        else
        {
            var src = ScenePath.Resolve(piece.Source);
            if (src == null) throw new ArgumentException("Quelle '" + piece.Source + "' nicht in der Scene.");
            var was = src.gameObject.activeSelf;
            // Cloning an inactive source yields an inactive copy whose scripts do not wake before
            // Strip removes them; the source's own active state is restored right after.
            src.gameObject.SetActive(false);
            go = Object.Instantiate(src.gameObject);
            src.gameObject.SetActive(was);
            Strip(go);
            go.SetActive(true);
        }

        go.name = "Forge_" + piece.Id;
        go.transform.SetParent(root, true);
        // Pos and Rot are world values; missing or short arrays become zero.
        go.transform.SetPositionAndRotation(V(piece.Pos), Quaternion.Euler(V(piece.Rot)));
        // Without three scale values the primitive's or source's own scale stays.
        if (piece.Scale != null && piece.Scale.Length >= 3) go.transform.localScale = V(piece.Scale);
        go.SetActive(piece.Active);

        if (!string.IsNullOrEmpty(piece.Texture))
            ApplyTexture(go, piece);

        if (piece.Collider)
        {
            // A MeshCollider is added only where a mesh exists and that same object has no
            // collider yet.
            foreach (var f in go.GetComponentsInChildren<MeshFilter>(true))
                if (f.sharedMesh != null && f.GetComponent<Collider>() == null)
                    f.gameObject.AddComponent<MeshCollider>().sharedMesh = f.sharedMesh;
        }
        // A missing role becomes "" and matches no case, so the piece stays plain scenery.
        kind = (piece.Role ?? "").ToLowerInvariant();
        switch (kind)
        {
            case "forge" or "terminal" or "kiosk" or "mechanic":
                var kiosk = go.AddComponent<ForgeKiosk>();
                // mechanic maps to "edit", kiosk to "play", forge and terminal to "forge".
                kiosk.Mode = kind == "mechanic" ? "edit" : kind == "kiosk" ? "play" : "forge";
                kiosk.Label = piece.Label;
                if (go.GetComponentInChildren<Collider>(true) == null)
                {
                    // With no collider anywhere a box is fitted to the world bounds converted into
                    // the piece's local space, or a unit box if no bounds exist.
                    var b = ScenePath.BoundsOf(go.transform);
                    var bc = go.AddComponent<BoxCollider>();
                    if (b.HasValue) { bc.center = go.transform.InverseTransformPoint(b.Value.center); bc.size = go.transform.InverseTransformVector(b.Value.size); }
                    else bc.size = Vector3.one;
                }
                break;
        }
        return go;
    }

    /// <summary>
    /// Bringt die Textur eines Bauteils aufs Material dieses Gameobjekts.
    /// piece.Texture ist ein Bildpfad (relativ zum Flughafen-Ordner oder absolut); piece.TextureMaterial
    /// ist eine Substring-Heuristik auf den Materialnamen. Ohne Material-Treffer wird ein Problem
    /// vermerkt. Cache wird pro Pfad an die letzte Schreibzeit geknüpft.
    /// </summary>
    private static void ApplyTexture(GameObject go, AirportPiece piece)
    {
        // A relative path such as "signs/board.png" is taken from the _airport folder under the
        // maps root.
        var path = Path.IsPathRooted(piece.Texture) ? piece.Texture : Path.Combine(Dir, piece.Texture);
        if (!File.Exists(path))
        {
            LastProblems.Add(piece.Id + ": Textur '" + path + "' fehlt.");
            return;
        }

        var stamp = File.GetLastWriteTimeUtc(path);
        // The image is reread when it is not cached, the cached texture was destroyed, or the
        // file's write time changed.
        if (!TextureCache.TryGetValue(path, out var tex) || tex == null
            || !TextureStamp.TryGetValue(path, out var last) || last != stamp)
        {
            TextureStamp[path] = stamp;
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the image.
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = Path.GetFileName(path) };
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
            {
                LastProblems.Add(piece.Id + ": Textur '" + path + "' nicht lesbar.");
                return;
            }
            tex.wrapMode = TextureWrapMode.Repeat;
            TextureCache[path] = tex;
        }

        var recount = 0;
        var renderers = go.GetComponentsInChildren<Renderer>(true);
        foreach (var r in renderers)
        {
            // sharedMaterials hands back an array copy, so edits only take effect when the array
            // is assigned back below.
            var mats = r.sharedMaterials;
            var touched = false;
            for (var i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m == null) continue;
                // An empty TextureMaterial lets every material through.
                if (!string.IsNullOrEmpty(piece.TextureMaterial)
                    && m.name.IndexOf(piece.TextureMaterial, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                var target = MainTextureProperty(m, piece.TextureProperty);
                if (target == null) continue;

                // The clone keeps the original material, which other scene objects may share,
                // unchanged.
                var clone = new Material(m) { name = m.name + " (Forge)" };
                clone.SetTexture(target, tex);
                mats[i] = clone;
                touched = true;
                recount++;
            }
            if (touched) r.sharedMaterials = mats;
        }

        // Also reached when names matched but no material had a usable texture slot.
        if (recount == 0)
            LastProblems.Add(piece.Id + ": kein Material passt zu '" + piece.TextureMaterial + "'.");
    }

    /// <summary>Die Haupttextur eines Shaders. Mit Wunschnamen: dieser, wenn der Shader ihn hat, sonst null.
    /// Ohne: zuerst ein belegter Slot mit üblichem Hauptnamen (main, base, albedo, color, diffuse),
    /// dann der erste überhaupt belegte Slot, zuletzt ein leerer Slot mit Hauptnamen, sonst null.</summary>
    internal static string MainTextureProperty(Material m, string wanted = null)
    {
        var names = m.GetTexturePropertyNames();
        if (!string.IsNullOrEmpty(wanted))
            return names.Contains(wanted) ? wanted : null;

        string fallback = null;
        string emptyMain = null;
        foreach (var n in names)
        {
            // Slots that already hold a texture are preferred; an empty slot with a main-texture
            // name is used only when no slot holds a texture.
            var low = n.ToLowerInvariant();
            // "_BaseMap" counts as a main name through "base"; "_BumpMap" does not.
            var isMain = low.Contains("main") || low.Contains("base") || low.Contains("albedo") || low.Contains("color") || low.Contains("diffuse");
            if (m.GetTexture(n) == null) { if (isMain) emptyMain ??= n; continue; }
            if (isMain)
                return n;
            fallback = fallback ?? n;
        }
        // Example: _MainTex empty and _BumpMap filled returns _BumpMap; with both empty it returns
        // _MainTex.
        return fallback ?? emptyMain;
    }

    /// <summary>Kopierter Kiosk bleibt stumm und ohne Interaktion – nur die Optik zählt.</summary>
    private static void Strip(GameObject go)
    {
        // Inactive children are searched too, and components are matched by type name only.
        foreach (var c in go.GetComponentsInChildren<Component>(true))
        {
            // Missing scripts show up as null components.
            if (c == null) continue;
            var n = c.GetType().Name;
            if (n == "AirportCheckInKiosk" || n == "AirportInviteFriendsKiosk"
                || n == "AirportPhotoboothKiosk" || n == "ForgeKiosk")
                Object.DestroyImmediate(c);
        }
        NetViews.StripNetworking(go);

        // Any PhotonView still present after StripNetworking is counted as a problem.
        var stubs = go.GetComponentsInChildren<PhotonView>(true).Length;
        if (stubs > 0)
            LastProblems.Add(
                $"{go.name}: {stubs} PhotonView(s) ließen sich nicht entfernen – stillgelegt (ohne Szenen-ID).");
    }

    /// <summary>
    /// Arrays with fewer than three values give zero; values past the third are ignored.
    /// </summary>
    private static Vector3 V(float[] a)
        => a is { Length: >= 3 } ? new Vector3(a[0], a[1], a[2]) : Vector3.zero;
}
