/*
 * Reads a glTF 2.0 file and builds a Unity GameObject hierarchy from it. Load parses the JSON,
 * either from a .gltf or from a GLB's JSON chunk, and fills the buffer list. It then walks the
 * scene graph with BuildNode, which asks GetMesh and GetMaterial for cached meshes and materials.
 * GetMesh merges all primitives of a glTF mesh into one Unity mesh with one submesh per primitive
 * or per vertex-color group. Each submesh carries a SubMat that picks a tinted and/or ORM-averaged
 * material variant. In animated mode, skinned meshes wait until every node exists, and only then
 * are skins and clips built. Dependencies, CountClips and JointNames read only the JSON, and two
 * static caches keep joint names and ORM maps across loads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LorviNex.Build.Models;

/// <summary>
/// Imports a glTF 2.0 scene (.gltf with sidecars, or .glb) into a Unity hierarchy: meshes with
/// POSITION/NORMAL/UV0/COLOR_0, materials (baseColorFactor + baseColorTexture, normal, emission,
/// doubleSided), node matrices/TRS. glTF is right-handed Y-up; Unity is left-handed, so positions
/// and normals are mirrored on X and triangles rewound.
/// </summary>
internal static class GltfLoader
{
    /// <summary>Upper limit of color groups (submeshes) one tinted primitive is split into.</summary>
    private const int MaxColorGroups = 16;

    /// <summary>Buckets whose gamma-space colors lie closer than this are merged.</summary>
    private const float ColorMergeDistance = 0.06f;

    /// <summary>The quantisation depth is lowered until no more than this many buckets remain.</summary>
    private const int MaxColorBuckets = 128;

    /// <summary>
    /// Per-channel threshold for IsWhite. All four channels, alpha included, must reach it, so
    /// 254/255 ≈ 0.9961 still counts as white but 253/255 ≈ 0.9922 does not.
    /// </summary>
    private const float White = 0.996f;

    /// <summary>
    /// Per-load state, created once in Load and passed to every helper. Its caches are keyed by
    /// glTF indices, so a mesh, texture or material that several nodes reference becomes a single
    /// Unity object.
    /// </summary>
    private sealed class Ctx
    {
        internal JObject Json;
        /// <summary>
        /// Folder of the model file; relative URIs are resolved against it, and ReadUri keeps
        /// sidecar reads inside it.
        /// </summary>
        internal string Dir;
        internal string File;
        /// <summary>
        /// Counters for the summary log line: primitives split by vertex color, and submeshes those
        /// splits produced.
        /// </summary>
        internal int ColorPrims, ColorGroups;
        internal bool Animated;
        /// <summary>
        /// Transform per glTF node index, filled by BuildNode. It stays null for nodes no root
        /// reaches. BuildSkin and BuildAnimations read it, which is why they run only after the
        /// whole hierarchy exists.
        /// </summary>
        internal Transform[] NodeT;
        /// <summary>
        /// Indexed like the glTF buffers array. A GLB's binary chunk occupies slot 0 before
        /// LoadBuffers runs, and any slot may hold null when its bytes could not be read.
        /// </summary>
        internal readonly List<byte[]> Buffers = new();
        internal readonly Dictionary<int, Texture2D> Textures = new();
        /// <summary>
        /// Keyed by SubMat.Key, so each combination of material index, tint and ORM factors is
        /// built once.
        /// </summary>
        internal readonly Dictionary<string, Material> Materials = new();
        /// <summary>
        /// Also caches a null mesh for glTF meshes without usable geometry, so they are not rebuilt
        /// on every reference.
        /// </summary>
        internal readonly Dictionary<int, (Mesh Mesh, SubMat[] Mats)> Meshes = new();
        /// <summary>
        /// ORM map per texture index; a failed decode is stored as null so it is not retried within
        /// this load.
        /// </summary>
        internal readonly Dictionary<int, OrmMap> Orm = new();
        internal readonly List<string> Warnings = new();
        /// <summary>
        /// Skinned nodes deferred by BuildNode in animated mode, with their mesh and skin indices.
        /// </summary>
        internal readonly List<(GameObject Go, int Mesh, int Skin)> Skinned = new();
        /// <summary>
        /// Mesh index → the first skin it was bound to; BuildSkin uses it to decide when a mesh
        /// must be copied.
        /// </summary>
        internal readonly Dictionary<int, int> MeshSkin = new();
    }

    /// <summary>One submesh and the material variant that draws it.</summary>
    private struct SubMat
    {
        /// <summary>
        /// glTF material index, or -1 when the primitive names none.
        /// </summary>
        internal int Index;
        internal bool Tinted;
        /// <summary>
        /// Gamma-space 8-bit tint, written by Sub; it is meaningful only when Tinted is set.
        /// </summary>
        internal Color32 Tint;

        /// <summary>Per-draw metal/roughness factors taken from the material's ORM map.</summary>
        internal bool Orm;
        /// <summary>
        /// Already rounded to steps of 1/50 by Sub.
        /// </summary>
        internal float Metal, Rough;
        /// <summary>
        /// Example: Index 3, tint (255,128,0,255), Metal 0.2 and Rough 0.84 give
        /// "3|ff8000ff|m10r42". The factor 50 matches Sub's rounding, so every distinct step yields
        /// a distinct key and two variants with equal values share one material.
        /// </summary>
        internal string Key => Index.ToString(CultureInfo.InvariantCulture) + (Tinted ? "|" + Tint.r.ToString("x2") + Tint.g.ToString("x2") + Tint.b.ToString("x2") + Tint.a.ToString("x2") : "") +
                               (Orm ? "|m" + Mathf.RoundToInt(Metal * 50).ToString(CultureInfo.InvariantCulture) + "r" +
                                      Mathf.RoundToInt(Rough * 50).ToString(CultureInfo.InvariantCulture) : "");
    }

    /// <summary>
    /// Static and case-insensitive by path, so it survives across loads; an entry counts only while
    /// the file's last write time still matches.
    /// </summary>
    private static readonly Dictionary<string, (DateTime Stamp, List<string> Names)> JointCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Static cache of decoded ORM maps, keyed by TextureResolver.SourceKey, shared across loads
    /// and files.
    /// </summary>
    private static readonly Dictionary<string, OrmMap> OrmCache = new(StringComparer.Ordinal);

    /// <summary>
    /// The root object is named after the file and placed under parent. Warnings are collected in
    /// the context and copied into warnings at the end. Buffers must be loaded before the node
    /// walk, because BuildNode reads accessors through GetMesh.
    /// </summary>
    internal static GameObject Load(string file, Transform parent, List<string> warnings, bool animated = false)
    {
        var ctx = new Ctx { Dir = Path.GetDirectoryName(file), File = file, Animated = animated };
        var data = File.ReadAllBytes(file);
        // A file counts as GLB when it has at least the 12-byte header and starts with the ASCII
        // letters "glTF"; everything else is parsed as UTF-8 JSON text.
        if (data.Length >= 12 && data[0] == 'g' && data[1] == 'l' && data[2] == 'T' && data[3] == 'F')
            ReadGlb(data, ctx);
        else
            ctx.Json = JObject.Parse(Encoding.UTF8.GetString(data));

        // For a GLB, slot 0 already holds the binary chunk; LoadBuffers only fills or replaces
        // slots whose buffer has a uri.
        LoadBuffers(ctx);

        var root = new GameObject(Path.GetFileNameWithoutExtension(file));
        root.transform.SetParent(parent, false);
        // A file without a nodes array yields an empty root object.
        var nodes = ctx.Json["nodes"] as JArray ?? new JArray();
        ctx.NodeT = new Transform[nodes.Count];

        // Without a "scene" entry, scene 0 is used.
        var sceneIdx = ctx.Json.Value<int?>("scene") ?? 0;
        var scenes = ctx.Json["scenes"] as JArray;
        IEnumerable<JToken> roots;
        // When the chosen scene exists, its node list gives the roots. Otherwise every node that
        // no other node lists as a child is a root. Example: four nodes where node 0 has children
        // [1,2] gives roots 0 and 3.
        if (scenes != null && scenes.Count > sceneIdx)
            roots = scenes[sceneIdx]["nodes"] as JArray ?? new JArray();
        else
        {
            var children = new HashSet<int>();
            foreach (var n in nodes)
                foreach (var c in n["children"] as JArray ?? new JArray()) children.Add((int)c);
            var list = new List<JToken>();
            for (int i = 0; i < nodes.Count; i++)
                if (!children.Contains(i)) list.Add(i);
            roots = list;
        }
        foreach (var n in roots) BuildNode(ctx, (int)n, root.transform, 0);

        // Skins need the bone transforms in NodeT, so they are built after the whole node walk,
        // and animations after the skins.
        if (ctx.Animated)
        {
            foreach (var (go, mesh, skin) in ctx.Skinned) BuildSkin(ctx, go, mesh, skin);
            BuildAnimations(ctx, root);
        }

        // Logs only when at least one primitive was split into color groups.
        if (ctx.ColorGroups > 0)
            Plugin.Log.LogInfo($"[Forge] {Path.GetFileName(file)}: Vertex-Farben in {ctx.ColorGroups} Materialgruppe(n) umgesetzt ({ctx.ColorPrims} Primitive).");
        // A null warnings list means the collected warnings are dropped.
        warnings?.AddRange(ctx.Warnings);
        return root;
    }

    /// <summary>
    /// Walks the chunks after the 12-byte header, each being a 4-byte length and a 4-byte type
    /// followed by its data. The chunk of the JSON type is parsed and the binary chunk is copied
    /// out. If a type repeats, the last one wins. BitConverter reads the fields in the machine's
    /// byte order.
    /// </summary>
    private static void ReadGlb(byte[] data, Ctx ctx)
    {
        int pos = 12;
        byte[] bin = null;
        while (pos + 8 <= data.Length)
        {
            int len = BitConverter.ToInt32(data, pos);
            uint type = BitConverter.ToUInt32(data, pos + 4);
            if (type == 0x4E4F534A) ctx.Json = JObject.Parse(Encoding.UTF8.GetString(data, pos + 8, len));
            else if (type == 0x004E4942) { bin = new byte[len]; Buffer.BlockCopy(data, pos + 8, bin, 0, len); }
            // A negative length ends the walk so pos never moves backwards.
            if (len < 0) break;
            pos += 8 + len;
        }
        if (ctx.Json == null) throw new InvalidDataException("GLB ohne JSON-Teil.");
        // Added even when null (a GLB without a binary chunk), so slot 0 stays reserved for buffer
        // 0.
        ctx.Buffers.Add(bin);
    }

    private static void LoadBuffers(Ctx ctx)
    {
        if (ctx.Json["buffers"] is not JArray arr) return;
        for (int i = 0; i < arr.Count; i++)
        {
            var uri = arr[i].Value<string>("uri");
            // A buffer without uri refers to the GLB's binary chunk. The slot filled by ReadGlb is
            // kept, and for other files a null placeholder keeps later buffer indices aligned.
            if (uri == null) { if (i >= ctx.Buffers.Count) ctx.Buffers.Add(null); continue; }
            var bytes = ReadUri(ctx, uri);
            // A slot ReadGlb already filled is overwritten when that buffer nevertheless declares
            // a uri.
            if (i < ctx.Buffers.Count) ctx.Buffers[i] = bytes; else ctx.Buffers.Add(bytes);
        }
    }

    private static byte[] ReadUri(Ctx ctx, string uri)
        => ReadUri(ctx, uri, out _);

    /// <summary>
    /// Also reports the file the bytes were read from; null for data URIs.
    /// </summary>
    private static byte[] ReadUri(Ctx ctx, string uri, out string resolved)
    {
        resolved = null;
        if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            // Everything after the first comma is taken as base64; the media type and any
            // parameters before it are ignored.
            int comma = uri.IndexOf(',');
            return Convert.FromBase64String(uri.Substring(comma + 1));
        }
        // The URI is percent-decoded first, so "my%20tex.png" is looked up as "my tex.png".
        var path = Path.Combine(ctx.Dir, Uri.UnescapeDataString(uri));
        if (TextureResolver.IsImage(path)) path = TextureResolver.Find(ctx.Dir, uri) ?? path;
        else if (!File.Exists(path))
        {
            var fallback = Path.Combine(ctx.Dir, Path.GetFileName(Uri.UnescapeDataString(uri)));
            if (File.Exists(fallback)) path = fallback;
        }
        //sidecars are only read from the model's own folder
        if (!IsInside(ctx.Dir, path)) path = Path.Combine(ctx.Dir, Path.GetFileName(Uri.UnescapeDataString(uri)));
        // A null return leaves a buffer slot empty, and View throws later when an accessor points
        // into it; for images ImageOf just reports no image.
        if (!File.Exists(path)) { ctx.Warnings.Add($"Datei '{uri}' fehlt."); return null; }
        resolved = path;
        return File.ReadAllBytes(path);
    }

    /// <summary>Whether a path lies within the given folder (an empty folder means the working directory).</summary>
    private static bool IsInside(string dir, string path)
    {
        try
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir);
            // The trailing separator stops a sibling folder with a longer name from matching, e.g.
            // "C:\a\model" against "C:\a\models\x.bin".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // A path GetFullPath cannot handle counts as outside, so the caller falls back to the
            // bare file name.
            return false;
        }
    }

    /// <summary>Referenced sidecar files of a glTF/GLB, for building the bundle.</summary>
    internal static List<string> Dependencies(string file)
    {
        var result = new List<string>();
        JObject json = null;
        if (file.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase)) json = JObject.Parse(File.ReadAllText(file));
        else if (file.EndsWith(".glb", StringComparison.OrdinalIgnoreCase)) json = GlbJson(file);
        if (json == null) return result;
        // Both buffer and image URIs are collected; data URIs are skipped because their bytes live
        // inside the file.
        foreach (var key in new[] { "buffers", "images" })
            foreach (var t in json[key] as JArray ?? new JArray())
            {
                var uri = t.Value<string>("uri");
                if (!string.IsNullOrEmpty(uri) && !uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    var rel = Uri.UnescapeDataString(uri);
                    var dir = Path.GetDirectoryName(file);
                    // Applies the same folder rule as ReadUri: a URI leading outside the model
                    // folder is reported by its bare file name, the name ReadUri falls back to.
                    // Example: "../tex/a.png" becomes "a.png".
                    result.Add(IsInside(dir, Path.Combine(dir ?? "", rel)) ? rel : Path.GetFileName(rel));
                }
            }
        return result;
    }

    /// <summary>
    /// Number of animation clips a skinned glTF declares; 0 without skins, -1 when the file cannot be read.
    /// </summary>
    internal static int CountClips(string file)
    {
        try
        {
            JObject json = null;
            if (file.EndsWith(".glb", StringComparison.OrdinalIgnoreCase)) json = GlbJson(file);
            else if (file.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase)) json = JObject.Parse(File.ReadAllText(file));
            if (json == null) return -1;
            // Clips are counted only when the skins array has at least one entry, so a file
            // animating only plain nodes reports 0.
            if ((json["skins"] as JArray)?.Count > 0) return (json["animations"] as JArray)?.Count ?? 0;
            return 0;
        }
        catch
        {
            // Any parse or IO exception maps to -1.
            return -1;
        }
    }

    /// <summary>
    /// Names of the joint nodes across all skins, cached per file by its last write time.
    /// </summary>
    internal static List<string> JointNames(string file)
    {
        List<string> names = null;
        try
        {
            // Empty paths and missing files return a fresh empty list that is not cached.
            if (string.IsNullOrEmpty(file)) return new List<string>();
            var info = new FileInfo(file);
            if (!info.Exists) return new List<string>();
            var stamp = info.LastWriteTimeUtc;
            // A hit returns the cached list instance itself, not a copy.
            if (JointCache.TryGetValue(file, out var hit) && hit.Stamp == stamp) return hit.Names;
            names = new List<string>();
            JObject json = null;
            if (file.EndsWith(".glb", StringComparison.OrdinalIgnoreCase)) json = GlbJson(file);
            else if (file.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase)) json = JObject.Parse(File.ReadAllText(file));
            if (json != null)
            {
                var nodes = json["nodes"] as JArray;
                foreach (var skin in json["skins"] as JArray ?? new JArray())
                    foreach (var j in skin["joints"] as JArray ?? new JArray())
                    {
                        var i = (int)j;
                        // A joint index outside the nodes array, or a node without a name,
                        // contributes nothing.
                        var n = nodes != null && i >= 0 && i < nodes.Count ? nodes[i].Value<string>("name") : null;
                        if (!string.IsNullOrEmpty(n) && !names.Contains(n)) names.Add(n);
                    }
            }
            // Also cached when the extension was neither .glb nor .gltf, as an empty list for that
            // timestamp.
            JointCache[file] = (stamp, names);
        }
        catch { }
        // After an exception the cache is left as it was, and the names gathered before the
        // exception are returned.
        return names ?? new List<string>();
    }

    /// <summary>JSON-Teil einer .glb, ohne den Binärteil zu lesen.</summary>
    private static JObject GlbJson(string file)
    {
        using var fs = File.OpenRead(file);
        // Twenty bytes cover the 12-byte header plus the first chunk's length and type.
        var head = new byte[20];
        if (fs.Read(head, 0, 20) < 20 || head[0] != 'g' || head[1] != 'l' || head[2] != 'T' || head[3] != 'F') return null;
        var len = BitConverter.ToInt32(head, 12);
        // Requires the first chunk to carry the JSON type and a positive length that fits in the
        // rest of the file; otherwise the result is null.
        if (BitConverter.ToUInt32(head, 16) != 0x4E4F534A || len <= 0 || len > fs.Length - 20) return null;
        var buf = new byte[len];
        int got = 0;
        // Stream.Read may return fewer bytes than requested, so it loops; a read that returns
        // nothing ends with null.
        while (got < len)
        {
            var n = fs.Read(buf, got, len - got);
            if (n <= 0) return null;
            got += n;
        }
        return JObject.Parse(Encoding.UTF8.GetString(buf));
    }

    // ---------- scene graph ----------

    private static readonly Matrix4x4 Flip = Matrix4x4.Scale(new Vector3(-1, 1, 1));

    /// <summary>
    /// Creates the node's GameObject, applies its transform, attaches a mesh or defers it for
    /// skinning, then recurses into the children with depth + 1.
    /// </summary>
    private static void BuildNode(Ctx ctx, int index, Transform parent, int depth)
    {
        if (depth > 64) return; //Schutz gegen zyklische Szenengraphen
        var n = (JObject)ctx.Json["nodes"][index];
        // Unity's Transform.Find treats '/' as a hierarchy separator, so it is replaced in node
        // names.
        var name = (n.Value<string>("name") ?? "node" + index).Replace('/', '_');
        //animated files need unique sibling names so animation paths stay unambiguous
        if (ctx.Animated && parent.Find(name) != null) name += "_" + index;
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        // Records the transform so skins and animation channels can find it by node index.
        if (index < ctx.NodeT.Length) ctx.NodeT[index] = go.transform;

        // A 16-value matrix takes precedence over translation/rotation/scale; glTF stores it
        // column-major, hence gm[r, c] = matrix[c * 4 + r].
        if (n["matrix"] is JArray matrix && matrix.Count == 16)
        {
            var gm = new Matrix4x4();
            for (int c = 0; c < 4; c++) for (int r = 0; r < 4; r++) gm[r, c] = (float)matrix[c * 4 + r];
            var flipped = Flip * gm * Flip;
            // Only the translation/rotation/scale part of the converted matrix is kept: the
            // position from column 3, with rotation and lossyScale decomposed from the rest.
            go.transform.localPosition = flipped.GetColumn(3);
            go.transform.localRotation = flipped.rotation;
            go.transform.localScale = flipped.lossyScale;
        }
        else
        {
            // Mirroring on X negates the X translation only.
            if (n["translation"] is JArray t) go.transform.localPosition = new Vector3(-(float)t[0], (float)t[1], (float)t[2]);
            // A quaternion mirrored across X keeps x and w and negates y and z, so a turn of θ
            // about Y becomes a turn of -θ.
            if (n["rotation"] is JArray q) go.transform.localRotation = new Quaternion((float)q[0], -(float)q[1], -(float)q[2], (float)q[3]);
            // Scale is unaffected by the mirror.
            if (n["scale"] is JArray s) go.transform.localScale = new Vector3((float)s[0], (float)s[1], (float)s[2]);
        }

        var mesh = n.Value<int?>("mesh");
        var skin = n.Value<int?>("skin");
        // Outside animated mode a skinned mesh is drawn as a static mesh in its bind pose, without
        // a SkinnedMeshRenderer.
        if (mesh != null && skin != null && ctx.Animated)
            ctx.Skinned.Add((go, mesh.Value, skin.Value)); //bones may come later in the scene graph
        else if (mesh != null)
        {
            var (m, mats) = GetMesh(ctx, mesh.Value);
            if (m != null)
            {
                go.AddComponent<MeshFilter>().sharedMesh = m;
                var mr = go.AddComponent<MeshRenderer>();
                var mats2 = new Material[mats.Length];
                // One material per submesh, in the order GetMesh returned them.
                for (int i = 0; i < mats2.Length; i++) mats2[i] = GetMaterial(ctx, mats[i]);
                mr.sharedMaterials = mats2;
            }
        }

        foreach (var child in n["children"] as JArray ?? new JArray()) BuildNode(ctx, (int)child, go.transform, depth + 1);
    }

    /// <returns>Mesh plus one material variant per submesh, in submesh order.</returns>
    private static (Mesh Mesh, SubMat[] Mats) GetMesh(Ctx ctx, int index)
    {
        if (ctx.Meshes.TryGetValue(index, out var cached)) return cached;
        var mesh = (JObject)ctx.Json["meshes"][index];
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var colors = new List<Color>();
        var submeshes = new List<List<int>>();
        var materials = new List<SubMat>();

        // Filled only in animated mode; otherwise it stays empty and no bone weights are set.
        var weights = new List<BoneWeight>();
        // Scratch list reused by Weight for every vertex, so no list is allocated per vertex.
        var wbuf = new List<(int, float)>(4);
        // A channel is written to the mesh when any primitive supplies it. Primitives without it
        // get placeholders: an up normal, a zero UV, white, or full weight on bone 0. This keeps
        // every list aligned with verts.
        bool hasNormals = false, hasUvs = false, hasColors = false, hasWeights = false;
        foreach (var prim in mesh["primitives"] as JArray ?? new JArray())
        {
            // A missing mode means triangles.
            int mode = prim.Value<int?>("mode") ?? 4; //4=TRIANGLES
            if (mode != 4) { ctx.Warnings.Add($"Mesh {index}: Primitive-Modus {mode} (nur Dreiecke) übersprungen."); continue; }
            if (prim["extensions"]?["KHR_draco_mesh_compression"] != null)
            { ctx.Warnings.Add("Draco-komprimierte Meshes werden nicht unterstützt – ohne Kompression exportieren."); continue; }
            var attrs = (JObject)prim["attributes"];
            // A primitive without positions is skipped without a warning.
            if (attrs?["POSITION"] == null) continue;
            // The offset of this primitive's first vertex; its indices are local to the primitive
            // and are shifted by it below.
            var baseVert = verts.Count;

            var pos = ReadFloats(ctx, attrs.Value<int>("POSITION"), 3);
            int vertexCount = pos.Length / 3;
            // X is negated to move the geometry into Unity's handedness.
            for (int v = 0; v < vertexCount; v++) verts.Add(new Vector3(-pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2]));

            var nrm = attrs["NORMAL"] != null ? ReadFloats(ctx, attrs.Value<int>("NORMAL"), 3) : null;
            hasNormals |= nrm != null;
            for (int v = 0; v < vertexCount; v++)
                normals.Add(nrm != null ? new Vector3(-nrm[v * 3], nrm[v * 3 + 1], nrm[v * 3 + 2]) : Vector3.up);

            var tex = attrs["TEXCOORD_0"] != null ? ReadFloats(ctx, attrs.Value<int>("TEXCOORD_0"), 2) : null;
            hasUvs |= tex != null;
            // Example: a glTF v of 0.25 becomes 0.75.
            for (int v = 0; v < vertexCount; v++)
                uvs.Add(tex != null ? new Vector2(tex[v * 2], 1 - tex[v * 2 + 1]) : Vector2.zero); //glTF hat oben-links als Ursprung

            float[] vc = null;
            int vcChannels = 4;
            if (attrs["COLOR_0"] != null)
            {
                var acc = (JObject)ctx.Json["accessors"][attrs.Value<int>("COLOR_0")];
                // VEC3 colors are read with three channels and get alpha 1 below; every other type
                // is read as four channels.
                vcChannels = (string)acc["type"] == "VEC3" ? 3 : 4;
                vc = ReadFloats(ctx, attrs.Value<int>("COLOR_0"), vcChannels);
                hasColors = true;
            }
            bool tinted = false;
            for (int v = 0; v < vertexCount; v++)
            {
                var col = vc != null
                    ? new Color(vc[v * vcChannels], vc[v * vcChannels + 1], vc[v * vcChannels + 2], vcChannels == 4 ? vc[v * 4 + 3] : 1f)
                    : Color.white;
                colors.Add(col);
                // A primitive counts as tinted as soon as one vertex color is not white.
                // Primitives without COLOR_0 are never tinted.
                if (vc != null && !tinted && !IsWhite(col)) tinted = true;
            }

            if (ctx.Animated)
            {
                // Joint indices come back as floats through ReadFloats and are cast back to ints
                // in Weight.
                var joints = attrs["JOINTS_0"] != null ? ReadFloats(ctx, attrs.Value<int>("JOINTS_0"), 4) : null;
                var wts = attrs["WEIGHTS_0"] != null ? ReadFloats(ctx, attrs.Value<int>("WEIGHTS_0"), 4) : null;
                // Only a warning: JOINTS_1 and WEIGHTS_1 are never read.
                if (joints != null && wts != null && attrs["JOINTS_1"] != null)
                    ctx.Warnings.Add($"Mesh {index}: mehr als 4 Knochen je Vertex – nur die ersten 4 zählen.");
                hasWeights |= joints != null && wts != null;
                for (int v = 0; v < vertexCount; v++)
                    weights.Add(joints != null && wts != null ? Weight(joints, wts, v, wbuf) : new BoneWeight { weight0 = 1 });
            }

            var tris = new List<int>();
            if (prim["indices"] != null)
            {
                var idx = ReadInts(ctx, prim.Value<int>("indices"));
                // Leftover indices that do not fill a whole triangle are dropped. Example: the
                // local triangle 0,1,2 is emitted as 0,2,1.
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    tris.Add(baseVert + idx[i]);
                    tris.Add(baseVert + idx[i + 2]); //handedness flip reverses winding
                    tris.Add(baseVert + idx[i + 1]);
                }
            }
            else
            {
                // Without indices, each consecutive triple of vertices forms one triangle, rewound
                // the same way.
                for (int v = 0; v + 2 < vertexCount; v += 3)
                {
                    tris.Add(baseVert + v);
                    tris.Add(baseVert + v + 2);
                    tris.Add(baseVert + v + 1);
                }
            }

            int material = prim.Value<int?>("material") ?? -1;
            // Appends one or more submeshes and the matching SubMat entries, so submeshes and
            // materials stay index-aligned.
            AddPrimitive(ctx, material, tris, tinted, tex != null, verts, uvs, colors, submeshes, materials);
        }

        // A mesh with no accepted primitive is cached as null, and callers attach nothing.
        if (verts.Count == 0)
        {
            ctx.Meshes[index] = (null, Array.Empty<SubMat>());
            return (null, Array.Empty<SubMat>());
        }

        var m = new Mesh { name = mesh.Value<string>("name") ?? "mesh" + index };
        // Meshes above 65535 vertices need 32-bit indices; the default 16-bit format cannot
        // address them.
        if (verts.Count > 65535) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        m.SetVertices(verts);
        if (hasUvs) m.SetUVs(0, uvs);
        if (hasColors) m.SetColors(colors);
        // Set only when some primitive had both JOINTS_0 and WEIGHTS_0; BuildSkin fills weights
        // otherwise.
        if (hasWeights) m.boneWeights = weights.ToArray();
        m.subMeshCount = submeshes.Count;
        for (int i = 0; i < submeshes.Count; i++) m.SetTriangles(submeshes[i], i);
        // Normals come after the triangles because RecalculateNormals needs the triangles.
        // Tangents follow last because they need both normals and UVs.
        if (hasNormals) m.SetNormals(normals);
        else m.RecalculateNormals();
        m.RecalculateBounds();
        if (hasUvs) m.RecalculateTangents();
        var result = (m, materials.ToArray());
        ctx.Meshes[index] = result;
        return result;
    }

    /// <summary>
    /// Up to four influences of one vertex, heaviest first, normalised to sum 1. Unused influences carry weight 0.
    /// </summary>
    private static BoneWeight Weight(float[] joints, float[] w, int i, List<(int Joint, float W)> list)
    {
        list.Clear();
        for (int k = 0; k < 4; k++)
            if (w[i * 4 + k] > 0) list.Add(((int)joints[i * 4 + k], w[i * 4 + k]));
        // A vertex whose weights are all zero is bound fully to bone 0.
        if (list.Count == 0) return new BoneWeight { weight0 = 1 };
        list.Sort((a, b) => b.W.CompareTo(a.W)); //Unity wants the big ones first
        float sum = 0;
        foreach (var (_, wt) in list) sum += wt;
        var bw = new BoneWeight { boneIndex0 = list[0].Joint, weight0 = list[0].W / sum };
        if (list.Count > 1) { bw.boneIndex1 = list[1].Joint; bw.weight1 = list[1].W / sum; }
        if (list.Count > 2) { bw.boneIndex2 = list[2].Joint; bw.weight2 = list[2].W / sum; }
        if (list.Count > 3) { bw.boneIndex3 = list[3].Joint; bw.weight3 = list[3].W / sum; }
        return bw;
    }

    /// <summary>
    /// Binds a mesh to its skin's joints with a SkinnedMeshRenderer; missing inverse bind matrices count as identity.
    /// </summary>
    private static void BuildSkin(Ctx ctx, GameObject go, int meshIndex, int skinIndex)
    {
        // Uses the same cached mesh as non-skinned references to the mesh index.
        var (mesh, mats) = GetMesh(ctx, meshIndex);
        if (mesh == null) return;
        if (ctx.Json["skins"] is not JArray skins || skinIndex >= skins.Count)
        { ctx.Warnings.Add($"Skin {skinIndex} fehlt."); return; }
        var skin = (JObject)skins[skinIndex];
        var joints = skin["joints"] as JArray ?? new JArray();
        var bones = new Transform[joints.Count];
        for (int i = 0; i < bones.Length; i++)
        {
            int node = (int)joints[i];
            bones[i] = node >= 0 && node < ctx.NodeT.Length ? ctx.NodeT[node] : null;
            // A joint without a built node is replaced by the skinned object itself, so the bones
            // array never holds null.
            if (bones[i] == null) { ctx.Warnings.Add($"Skin {skinIndex}: Knochen {node} fehlt."); bones[i] = go.transform; }
        }
        var bind = new Matrix4x4[bones.Length];
        // The inverse bind matrices are read as MAT4, column-major like node matrices, and
        // mirrored with Flip the same way.
        var ibm = skin["inverseBindMatrices"] != null ? ReadFloats(ctx, skin.Value<int>("inverseBindMatrices"), 16) : null;
        for (int i = 0; i < bind.Length; i++)
        {
            // A missing or too short inverse bind matrix accessor gives identity for the affected
            // joints.
            if (ibm == null || ibm.Length < (i + 1) * 16) { bind[i] = Matrix4x4.identity; continue; }
            var m = new Matrix4x4();
            for (int c = 0; c < 4; c++) for (int r = 0; r < 4; r++) m[r, c] = ibm[i * 16 + c * 4 + r];
            bind[i] = Flip * m * Flip;
        }
        //a mesh shared by several skins gets its own copy for every skin after the first
        if (ctx.MeshSkin.TryGetValue(meshIndex, out int boundTo) && boundTo != skinIndex)
            mesh = Object.Instantiate(mesh);
        else
            ctx.MeshSkin[meshIndex] = skinIndex;
        // A mesh built without weight data gets every vertex bound fully to bone 0, so the weight
        // array matches the vertex count.
        if (mesh.boneWeights.Length != mesh.vertexCount)
            mesh.boneWeights = Enumerable.Repeat(new BoneWeight { weight0 = 1 }, mesh.vertexCount).ToArray();
        mesh.bindposes = bind;
        var smr = go.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = mesh;
        smr.bones = bones;
        var skeleton = skin.Value<int?>("skeleton");
        // The skin's skeleton node is the root bone when it was built; otherwise the deepest
        // common ancestor of all bones is used.
        smr.rootBone = skeleton != null && skeleton.Value < ctx.NodeT.Length && ctx.NodeT[skeleton.Value] != null
            ? ctx.NodeT[skeleton.Value] : CommonParent(bones);
        var mats2 = new Material[mats.Length];
        for (int i = 0; i < mats2.Length; i++) mats2[i] = GetMaterial(ctx, mats[i]);
        smr.sharedMaterials = mats2;
        // With offscreen updates off, Unity culls with the fixed localBounds, so they must cover
        // the posed mesh.
        smr.updateWhenOffscreen = false;
        smr.localBounds = SkinBounds(mesh, bones, bind, smr.rootBone);
    }

    /// <summary>
    /// Returns the deepest transform that is an ancestor of, or equal to, every bone. It starts
    /// with the parent chain of bones[0] and, for each bone, drops the chain entries below the
    /// first ancestor the two share. Example: bones Chest and Hip with chain [Chest, Spine, Hip,
    /// Root] trims to [Hip, Root] and returns Hip.
    /// </summary>
    private static Transform CommonParent(Transform[] bones)
    {
        if (bones.Length == 0) return null;
        var chain = new List<Transform>();
        for (var t = bones[0]; t != null; t = t.parent) chain.Add(t);
        foreach (var b in bones)
        {
            // A bone that shares no ancestor with the chain trims it down to its topmost entry.
            int keep = chain.Count - 1;
            for (var t = b; t != null; t = t.parent)
            {
                int at = chain.IndexOf(t);
                if (at >= 0) { keep = at; break; }
            }
            chain.RemoveRange(0, keep);
        }
        return chain.Count > 0 ? chain[0] : bones[0];
    }

    /// <summary>
    /// Fixed bounds for a skinned mesh that is not updated offscreen: vertices placed by their main bone's
    /// current pose, relative to the root bone, and expanded generously.
    /// </summary>
    internal static Bounds SkinBounds(Mesh mesh, Transform[] bones, Matrix4x4[] bind, Transform rootBone)
    {
        var verts = mesh.vertices;
        var ws = mesh.boneWeights;
        var toRoot = rootBone != null ? rootBone.worldToLocalMatrix : Matrix4x4.identity;
        var skins = new Matrix4x4[bones.Length];
        // Maps a bind-pose vertex to its current posed position in root-bone space: bind pose,
        // then the bone's world matrix, then the root's world-to-local.
        for (int i = 0; i < skins.Length; i++) skins[i] = toRoot * bones[i].localToWorldMatrix * bind[i];
        var b = new Bounds();
        bool any = false;
        for (int i = 0; i < verts.Length; i++)
        {
            // Without per-vertex weights, every vertex uses bone 0.
            int bone = ws.Length == verts.Length ? ws[i].boneIndex0 : 0;
            var p = bone >= 0 && bone < skins.Length ? skins[bone].MultiplyPoint3x4(verts[i]) : verts[i];
            // The first point seeds the bounds; a mesh without vertices keeps an empty box at the
            // origin.
            if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
            else b.Encapsulate(p);
        }
        // Bounds.Expand adds the amount to the full size, so each side grows by 17.5% of the
        // largest dimension. Example: a largest size of 2 grows by 0.7, or 0.35 per side.
        b.Expand(Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) * 0.35f);
        return b;
    }

    /// <summary>
    /// Reads translation/rotation/scale channels into clips, mirrored like the geometry, and attaches them.
    /// </summary>
    private static void BuildAnimations(Ctx ctx, GameObject root)
    {
        if (ctx.Json["animations"] is not JArray anims || anims.Count == 0) return;
        var data = new ModelAnimations();
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int ai = 0; ai < anims.Count; ai++)
        {
            var a = (JObject)anims[ai];
            var clipName = a.Value<string>("name");
            if (string.IsNullOrWhiteSpace(clipName)) clipName = "anim" + ai;
            var uniqueName = clipName;
            // Names are compared case-insensitively. Example: "Walk" followed by "walk" gives the
            // second clip the name "walk_2".
            for (int dup = 2; !taken.Add(uniqueName); dup++) uniqueName = clipName + "_" + dup;
            var clip = new ModelAnimations.Clip { Name = uniqueName };
            var samplers = a["samplers"] as JArray ?? new JArray();
            bool unsupported = false;
            foreach (var ch in a["channels"] as JArray ?? new JArray())
            {
                var target = ch["target"] as JObject;
                var node = target?.Value<int?>("node");
                var path = target?.Value<string>("path");
                var si = ch.Value<int?>("sampler") ?? -1;
                // The channel is dropped when its node, its sampler, or the node's built transform
                // is missing.
                if (node == null || si < 0 || si >= samplers.Count || node.Value >= ctx.NodeT.Length || ctx.NodeT[node.Value] == null) continue;
                // Morph-weight channels are skipped and produce one warning per clip, not per
                // channel.
                if (path == "weights") { unsupported = true; continue; }
                // Values per key: 4 for rotation, 3 for translation and scale; any other path
                // gives 0 and is skipped.
                int stride = path == "rotation" ? 4 : path == "translation" || path == "scale" ? 3 : 0;
                if (stride == 0) continue;
                var samp = (JObject)samplers[si];
                var interp = samp.Value<string>("interpolation") ?? "LINEAR";
                var times = ReadFloats(ctx, samp.Value<int>("input"), 1);
                var values = ReadFloats(ctx, samp.Value<int>("output"), stride);
                // CUBICSPLINE stores an in-tangent, a value and an out-tangent per key. Example:
                // 10 rotation keys need 10 × 4 × 3 = 120 floats.
                int sets = interp == "CUBICSPLINE" ? 3 : 1;
                if (times.Length == 0 || values.Length < times.Length * stride * sets)
                { ctx.Warnings.Add($"Animation '{clipName}': Kanal mit zu wenigen Werten übersprungen."); continue; }
                // The mirror is applied to every stored vector, tangents included, exactly as node
                // translations and rotations are converted in BuildNode.
                for (int k = 0; k < values.Length / stride; k++)
                {
                    if (path == "translation") values[k * 3] = -values[k * 3];
                    else if (path == "rotation") { values[k * 4 + 1] = -values[k * 4 + 1]; values[k * 4 + 2] = -values[k * 4 + 2]; }
                }
                clip.Channels.Add(new ModelAnimations.Channel
                {
                    Target = ctx.NodeT[node.Value],
                    Path = path == "translation" ? 'T' : path == "rotation" ? 'R' : 'S',
                    Interp = interp == "STEP" ? 1 : interp == "CUBICSPLINE" ? 2 : 0,
                    Times = times, Values = values
                });
                // The clip runs to the largest last key time over its channels.
                clip.Length = Mathf.Max(clip.Length, times[times.Length - 1]);
            }
            if (unsupported) ctx.Warnings.Add($"Animation '{clipName}': Morph-Ziele (weights) werden nicht unterstützt.");
            if (clip.Channels.Count > 0) data.Clips.Add(clip);
        }
        // Only clips with at least one channel are attached.
        if (data.Clips.Count > 0) ModelAnimations.Attach(root, data, ctx.Warnings);
    }

    // ---------- accessors ----------

    private static int Components(string type) => type switch
    {
        "SCALAR" => 1,
        "VEC2" => 2,
        "VEC3" => 3,
        "VEC4" => 4,
        "MAT4" => 16,
        _ => 1
    };

    /// <summary>
    /// The result holds count × components floats as the accessor declares them, converted by
    /// component type and normalised when the accessor says so.
    /// </summary>
    private static float[] ReadFloats(Ctx ctx, int accessorIndex, int expected)
    {
        var acc = (JObject)ctx.Json["accessors"][accessorIndex];
        int count = acc.Value<int>("count");
        int comps = Components(acc.Value<string>("type"));
        int ctype = acc.Value<int>("componentType");
        bool norm = acc.Value<bool?>("normalized") ?? false;
        var result = new float[count * comps];
        if (acc["bufferView"] == null) return result; //sparse-only; zeros are near enough

        var (buf, offset, stride) = View(ctx, acc);
        int size = ComponentSize(ctype);
        // A stride of 0 means tightly packed elements.
        if (stride == 0) stride = size * comps;

        // Fast path: tightly packed 32-bit floats on a little-endian machine are copied raw into
        // the result.
        if (ctype == 5126 && stride == 4 * comps && BitConverter.IsLittleEndian)
        {
            Buffer.BlockCopy(buf, offset, result, 0, count * comps * 4);
            return result;
        }
        for (int v = 0; v < count; v++)
            for (int c = 0; c < comps; c++)
            {
                int p = offset + v * stride + c * size;
                // 5126 is read as a 32-bit float, 5121 and 5120 as unsigned and signed bytes, 5123
                // and 5122 as unsigned and signed shorts, and 5125 as an unsigned int. Normalised
                // values map to 0..1 or -1..1, e.g. byte 128 → 0.502, and signed -128 → -1.008,
                // clamped to -1. Unknown types read 0.
                float f = ctype switch
                {
                    5126 => BitConverter.ToSingle(buf, p),
                    5121 => norm ? buf[p] / 255f : buf[p],
                    5123 => norm ? BitConverter.ToUInt16(buf, p) / 65535f : BitConverter.ToUInt16(buf, p),
                    5120 => norm ? Mathf.Max((sbyte)buf[p] / 127f, -1) : (sbyte)buf[p],
                    5122 => norm ? Mathf.Max(BitConverter.ToInt16(buf, p) / 32767f, -1) : BitConverter.ToInt16(buf, p),
                    5125 => (float)BitConverter.ToUInt32(buf, p),
                    _ => 0
                };
                result[v * comps + c] = f;
            }
        return result;
    }

    /// <summary>Index accessor as ints.</summary>
    private static int[] ReadInts(Ctx ctx, int accessorIndex)
    {
        var acc = (JObject)ctx.Json["accessors"][accessorIndex];
        int count = acc.Value<int>("count");
        int ctype = acc.Value<int>("componentType");
        var (buf, offset, stride) = View(ctx, acc);
        int size = ComponentSize(ctype);
        // The default stride is one index, packed.
        if (stride == 0) stride = size;
        var result = new int[count];
        // Fast path for packed 32-bit indices on a little-endian machine.
        if (ctype == 5125 && stride == 4 && BitConverter.IsLittleEndian)
        {
            Buffer.BlockCopy(buf, offset, result, 0, count * 4);
            return result;
        }
        for (int i = 0; i < count; i++)
        {
            int p = offset + i * stride;
            // 5125 is read as unsigned 32-bit and 5123 as unsigned 16-bit; any other component
            // type is read as a single byte.
            result[i] = ctype == 5125 ? (int)BitConverter.ToUInt32(buf, p) : ctype == 5123 ? BitConverter.ToUInt16(buf, p) : buf[p];
        }
        return result;
    }

    /// <summary>
    /// Example: a view byteOffset of 1024 and an accessor byteOffset of 12 give offset 1036. Stride
    /// stays 0 when the view declares none, and each caller substitutes its packed size.
    /// </summary>
    private static (byte[] Buffer, int Offset, int Stride) View(Ctx ctx, JObject acc)
    {
        var view = (JObject)ctx.Json["bufferViews"][acc.Value<int>("bufferView")];
        // A buffer whose bytes could not be read throws here, which aborts the whole load.
        var buf = ctx.Buffers[view.Value<int>("buffer")] ?? throw new InvalidDataException("Puffer fehlt.");
        int offset = (view.Value<int?>("byteOffset") ?? 0) + (acc.Value<int?>("byteOffset") ?? 0);
        return (buf, offset, view.Value<int?>("byteStride") ?? 0);
    }

    private static int ComponentSize(int ctype) => ctype switch
    {
        5126 or 5125 => 4,
        5122 or 5123 => 2,
        _ => 1
    };

    // ---------- materials ----------

    /// <summary>
    /// Materials are cached per SubMat key, so every tint and ORM variant of a glTF material gets its own copy.
    /// </summary>
    private static Material GetMaterial(Ctx ctx, SubMat s)
    {
        var key = s.Key;
        if (ctx.Materials.TryGetValue(key, out var m)) return m;
        m = new Material(Primitives.BaseMaterial);
        // Cached before it is filled, so the same key always maps to this instance.
        ctx.Materials[key] = m;

        var json = s.Index >= 0 && ctx.Json["materials"] is JArray mats && s.Index < mats.Count ? mats[s.Index] as JObject : null;
        // Primitives without a valid glTF material get a plain material, with the tint used
        // directly as the base color.
        if (json == null)
        {
            m.name = "Forge_Model";
            if (s.Tinted) m.SetColor("_BaseColor", s.Tint);
            return m;
        }
        m.name = (string)json["name"] ?? "material" + s.Index;

        var pbr = json["pbrMetallicRoughness"] as JObject;
        var factor = Color.white;
        if (pbr?["baseColorFactor"] is JArray bcf && bcf.Count >= 4)
            factor = new Color((float)bcf[0], (float)bcf[1], (float)bcf[2], (float)bcf[3]);
        // Without baseColorFactor the base color is white.
        m.SetColor("_BaseColor", factor);

        if (pbr?["baseColorTexture"] is JObject bct)
        {
            var tex = GetTexture(ctx, (int)bct["index"]);
            if (tex != null) m.SetTexture("_BaseMap", tex);
        }
        if (json["normalTexture"] is JObject nt)
        {
            // Normal maps are loaded as linear data, and GetTexture caches them apart from the
            // color version of the same texture.
            var tex = GetTexture(ctx, (int)nt["index"], linear: true);
            if (tex != null) ModelSidecar.SetNormal(m, tex);
        }
        if (json["emissiveTexture"] is JObject et)
        {
            var tex = GetTexture(ctx, (int)et["index"]);
            if (tex != null) ModelSidecar.SetEmission(m, tex);
        }
        // Both factors default to 1 when absent.
        float metal = pbr?.Value<float?>("metallicFactor") ?? 1f;
        float rough = pbr?.Value<float?>("roughnessFactor") ?? 1f;
        // The per-submesh ORM averages scale the factors. Example: metallicFactor 1 with Metal 0.4
        // gives 0.4, and roughnessFactor 0.8 with Rough 0.5 gives 0.4, so smoothness is 0.6. The
        // ORM texture itself is never assigned to the material.
        if (s.Orm) { metal *= s.Metal; rough *= s.Rough; }
        m.SetFloat("_Metallic", Mathf.Clamp01(metal));
        m.SetFloat("_Smoothness", Mathf.Clamp01(1 - rough));

        // Emission is switched on only when the three factor channels sum to more than 0.001.
        if (json["emissiveFactor"] is JArray ef && ef.Count >= 3 &&
            (float)ef[0] + (float)ef[1] + (float)ef[2] > 0.001f)
        {
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", new Color((float)ef[0], (float)ef[1], (float)ef[2]));
        }

        var alpha = json.Value<string>("alphaMode");
        // BLEND makes the material transparent and MASK enables alpha clipping with the cutoff,
        // 0.5 by default; OPAQUE or no mode changes nothing.
        if (alpha == "BLEND") LookApplier.MakeTransparent(m);
        else if (alpha == "MASK")
        {
            m.EnableKeyword("_ALPHATEST_ON");
            m.SetFloat("_AlphaClip", 1);
            m.SetFloat("_Cutoff", json.Value<float?>("alphaCutoff") ?? 0.5f);
        }
        // The tint multiplies the base color channel by channel. Example: factor (1,0.5,1,1) with
        // tint (0.5,1,1,1) gives (0.5,0.5,1,1).
        if (s.Tinted)
        {
            var b = m.GetColor("_BaseColor");
            var t = (Color)s.Tint;
            m.SetColor("_BaseColor", new Color(b.r * t.r, b.g * t.g, b.b * t.b, b.a * t.a));
        }
        if (json.Value<bool?>("doubleSided") == true) SetDoubleSided(m);
        return m;
    }

    private static Texture2D GetTexture(Ctx ctx, int index, bool linear = false)
    {
        //linear (normal map) textures are cached under negative keys
        int key = linear ? -1 - index : index;
        if (ctx.Textures.TryGetValue(key, out var cached)) return cached;
        Texture2D result = null;
        try
        {
            if (ImageOf(ctx, index, out var img))
                result = TextureResolver.Image(img.From, img.Part, img.Bytes, img.Offset, img.Length, img.Ext, img.Name, linear, ctx.Warnings);
        }
        catch (Exception e) { ctx.Warnings.Add($"Textur {index}: {e.Message}"); }
        ctx.Textures[key] = result;
        return result;
    }

    /// <summary>The encoded bytes a texture's image element points at, in place.</summary>
    private struct ImageRef
    {
        internal byte[] Bytes;
        internal int Offset, Length;
        internal string From;
        internal string Part;
        internal string Ext, Name;
    }

    /// <summary>
    /// Returns false when the texture has no source or its bytes could not be read. From and Part
    /// identify where the bytes come from, and LoadOrm builds its cache key from them.
    /// </summary>
    private static bool ImageOf(Ctx ctx, int textureIndex, out ImageRef r)
    {
        r = default;
        var tex = (JObject)ctx.Json["textures"][textureIndex];
        var imgIndex = tex.Value<int?>("source");
        if (imgIndex == null) return false;
        var img = (JObject)ctx.Json["images"][imgIndex.Value];
        r.From = ctx.File;
        r.Part = "image" + imgIndex.Value;
        // Images stored in a bufferView point into the loaded buffer without copying it; Part
        // names the buffer.
        if (img["bufferView"] != null)
        {
            var view = (JObject)ctx.Json["bufferViews"][img.Value<int>("bufferView")];
            int b = view.Value<int>("buffer");
            r.Bytes = ctx.Buffers[b] ?? throw new ArgumentNullException("src");
            r.Offset = view.Value<int?>("byteOffset") ?? 0;
            r.Length = view.Value<int>("byteLength");
            r.Part = "buffer" + b;
        }
        else if (img.Value<string>("uri") is { } uri)
        {
            r.Bytes = ReadUri(ctx, uri, out var delivered);
            if (r.Bytes != null)
            {
                r.Length = r.Bytes.Length;
                // A sidecar file becomes the source itself with an empty Part. Data URIs keep the
                // model file and the "image" part name.
                if (delivered != null) { r.From = delivered; r.Part = ""; }
            }
        }
        if (r.Bytes == null) return false;
        var uri2 = img.Value<string>("uri");
        var sidecar = uri2 != null && !uri2.StartsWith("data:", StringComparison.Ordinal);
        r.Name = img.Value<string>("name") ?? (sidecar ? Path.GetFileNameWithoutExtension(uri2) : "image" + imgIndex.Value);
        // Sidecars take the extension from their URI; embedded images get ".jpg" only for an
        // image/jpeg mime type and ".png" otherwise.
        r.Ext = sidecar ? Path.GetExtension(uri2)
            : img.Value<string>("mimeType") == "image/jpeg" ? ".jpg" : ".png";
        return true;
    }

    private static bool IsWhite(Color c)
        => c.r >= White && c.g >= White && c.b >= White && c.a >= White;

    /// <summary>
    /// Splits a primitive into color groups when it is tinted, and attaches ORM metal/roughness to
    /// every resulting SubMat. Each submesh added here gets exactly one SubMat, in the same order.
    /// </summary>
    private static void AddPrimitive(Ctx ctx, int material, List<int> tris, bool tinted, bool hasUv,
        List<Vector3> verts, List<Vector2> uvs, List<Color> colors, List<List<int>> submeshes, List<SubMat> materials)
    {
        var orm = OrmOf(ctx, material, out var byUv);
        // Per-UV ORM averaging also needs UVs on this primitive.
        byUv &= hasUv;
        var cells = tris.Count / 3;
        //out-of-range indices would throw in the area and UV lookups below
        if ((tinted || byUv) && !InRange(tris, verts.Count)) { tinted = false; byUv = false; }
        // Triangle areas are computed only when color grouping or per-UV ORM averaging will weight
        // by them.
        var area = cells > 0 && (tinted || (orm != null && byUv)) ? Areas(tris, verts) : null;

        // Untinted primitives, or those without a whole triangle, become a single submesh.
        if (!tinted || cells == 0)
        {
            submeshes.Add(tris);
            materials.Add(Sub(material, null, orm, byUv, tris, null, uvs, area));
            return;
        }

        // The groups keep the triangle order of first occurrence, and each group becomes its own
        // submesh with its own tint.
        var groups = GroupByColor(tris, colors, area);
        foreach (var (which, group) in groups)
        {
            var part = new List<int>(which.Count * 3);
            foreach (var f in which) { part.Add(tris[f * 3]); part.Add(tris[f * 3 + 1]); part.Add(tris[f * 3 + 2]); }
            submeshes.Add(part);
            materials.Add(Sub(material, group, orm, byUv, tris, which, uvs, area));
        }
        ctx.ColorPrims++;
        ctx.ColorGroups += groups.Count;
    }

    /// <summary>
    /// The material variant for one submesh: its tint (in gamma space) and, with an ORM map, the
    /// area-weighted roughness and metal over the submesh's own triangles, rounded to steps of 1/50.
    /// </summary>
    private static SubMat Sub(int material, Color? color, OrmMap orm, bool byUv, List<int> tris, List<int> which, List<Vector2> uvs, float[] area)
    {
        var result = new SubMat { Index = material };
        if (color is { } c)
        {
            // The group color is a linear mean and is converted to gamma bytes; alpha is not
            // converted. Example: linear 0.214 becomes gamma ≈ 0.5, or about byte 128.
            var tint = new Color32(Byte(Mathf.LinearToGammaSpace(c.r)), Byte(Mathf.LinearToGammaSpace(c.g)), Byte(Mathf.LinearToGammaSpace(c.b)), Byte(c.a));
            if (tint.r != 255 || tint.g != 255 || tint.b != 255 || tint.a != 255)
            {
                result.Tinted = true;
                result.Tint = tint;
            }
        }
        if (orm == null) return result;

        // Without per-UV data, the texture-wide means are used.
        float meanR = orm.MeanRough, meanM = orm.MeanMetal;
        if (byUv && area != null)
        {
            double sumA = 0, sumR = 0, sumM = 0;
            int n = which?.Count ?? tris.Count / 3;
            for (int j = 0; j < n; j++)
            {
                int f = which != null ? which[j] : j;
                // Each triangle samples the ORM cell under the centroid of its three UVs.
                int cell = orm.Cell((uvs[tris[f * 3]] + uvs[tris[f * 3 + 1]] + uvs[tris[f * 3 + 2]]) / 3f);
                double a = area[f];
                sumA += a; sumR += a * orm.Rough[cell]; sumM += a * orm.Metal[cell];
            }
            // A total area of zero keeps the texture-wide means.
            if (sumA > 0) { meanR = (float)(sumR / sumA); meanM = (float)(sumM / sumA); }
        }
        result.Orm = true;
        // Example: a mean roughness of 0.437 gives 21.85, which rounds to 22 and yields 0.44.
        result.Rough = Mathf.Round(Mathf.Clamp01(meanR) * 50) / 50;
        result.Metal = Mathf.Round(Mathf.Clamp01(meanM) * 50) / 50;
        return result;
    }

    /// <summary>
    /// One color bucket: area-weighted sums of its linear colors, the mean cached in gamma space for
    /// distance checks, and the bucket it was merged into (-1 while it stands on its own).
    /// </summary>
    private sealed class ColorGroup
    {
        /// <summary>
        /// W is the summed weight; R, G, B and A are weight-times-linear-color sums.
        /// </summary>
        internal double W, R, G, B, A;
        /// <summary>
        /// Gamma-space copy of the mean, valid only after Refresh.
        /// </summary>
        internal float SR, SG, SB, SA;
        /// <summary>
        /// Index of the group this one was merged into. Chains are followed to their end when the
        /// output is built.
        /// </summary>
        internal int Into = -1;

        internal void Add(Color c, double w)
        {
            W += w;
            R += c.r * w;
            G += c.g * w;
            B += c.b * w;
            A += c.a * w;
        }

        /// <summary>
        /// Summing the raw sums keeps the merged mean area-weighted, and Refresh updates the gamma
        /// copy used for distances.
        /// </summary>
        internal void Absorb(ColorGroup o)
        {
            W += o.W;
            R += o.R;
            G += o.G;
            B += o.B;
            A += o.A;
            Refresh();
        }

        /// <summary>
        /// W is never zero, because GroupByColor adds at least 1e-12 per triangle.
        /// </summary>
        internal Color Mean => new((float)(R / W), (float)(G / W), (float)(B / W), (float)(A / W));

        internal void Refresh()
        {
            var m = Mean;
            SR = Mathf.LinearToGammaSpace(m.r);
            SG = Mathf.LinearToGammaSpace(m.g);
            SB = Mathf.LinearToGammaSpace(m.b);
            SA = m.a;
        }

        /// <summary>
        /// Euclidean distance over gamma-space RGB plus alpha.
        /// </summary>
        internal float Distance(ColorGroup o)
        {
            float dr = SR - o.SR, dg = SG - o.SG, db = SB - o.SB, da = SA - o.SA;
            return Mathf.Sqrt(dr * dr + dg * dg + db * db + da * da);
        }
    }

    /// <summary>
    /// Example: 0.5 → 127.5, which rounds to 128; values outside 0..1 are clamped.
    /// </summary>
    private static byte Byte(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255), 0, 255);

    private static bool InRange(List<int> tris, int vertexCount)
    {
        foreach (var t in tris) if (t < 0 || t >= vertexCount) return false;
        return true;
    }

    /// <summary>
    /// Half the cross product's length is the triangle's area. Example: legs (1,0,0) and (0,1,0)
    /// give 0.5. Degenerate triangles give 0.
    /// </summary>
    private static float[] Areas(List<int> tris, List<Vector3> verts)
    {
        var result = new float[tris.Count / 3];
        for (int f = 0; f < result.Length; f++)
        {
            var a = verts[tris[f * 3]];
            result[f] = Vector3.Cross(verts[tris[f * 3 + 1]] - a, verts[tris[f * 3 + 2]] - a).magnitude * 0.5f;
        }
        return result;
    }

    private static void SetDoubleSided(Material m)
    {
        // A _Cull value of 0 turns culling off, so both faces are drawn.
        if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
        m.doubleSidedGI = true;
    }

    /// <summary>
    /// Buckets triangles by their quantised gamma-space color, merges buckets that are closer than
    /// <see cref="ColorMergeDistance"/>, then folds the smallest into their nearest neighbour until at most
    /// <see cref="MaxColorGroups"/> remain. The color written out per group is the area-weighted mean
    /// in linear space, the space Unity vertex colors live in.
    /// </summary>
    private static List<(List<int> Tris, Color Color)> GroupByColor(List<int> tris, List<Color> colors, float[] area)
    {
        var cells = tris.Count / 3;
        var triColors = new Color[cells];
        var keys = new Vector4[cells];
        for (int f = 0; f < cells; f++)
        {
            var a = colors[tris[f * 3]];
            var b = colors[tris[f * 3 + 1]];
            var d = colors[tris[f * 3 + 2]];
            // Each triangle's color is the mean of its three vertex colors, clamped to 0..1.
            var c = new Color(Mathf.Clamp01((a.r + b.r + d.r) / 3), Mathf.Clamp01((a.g + b.g + d.g) / 3),
                Mathf.Clamp01((a.b + b.b + d.b) / 3), Mathf.Clamp01((a.a + b.a + d.a) / 3));
            triColors[f] = c;
            keys[f] = new Vector4(Mathf.LinearToGammaSpace(c.r), Mathf.LinearToGammaSpace(c.g), Mathf.LinearToGammaSpace(c.b), c.a);
        }

        var bucket = new int[cells];
        List<ColorGroup> all = null;
        //coarsen the key until the bucket budget is met
        for (int bits = 5; bits >= 1; bits--)
        {
            // Each channel is quantised to 2^bits - 1 levels and packed 5 bits apart. Example at 5
            // bits: gamma (1,0,0,1) gives 31<<15 | 31. At 1 bit only 16 keys exist, so the loop
            // always ends within the 128-bucket budget.
            float scale = (1 << bits) - 1;
            var cellOf = new Dictionary<int, int>();
            all = new List<ColorGroup>();
            for (int f = 0; f < cells; f++)
            {
                var k = keys[f];
                int cell = Mathf.RoundToInt(k.x * scale) << 15 | Mathf.RoundToInt(k.y * scale) << 10 | Mathf.RoundToInt(k.z * scale) << 5 | Mathf.RoundToInt(k.w * scale);
                //buckets are numbered in order of first occurrence
                if (!cellOf.TryGetValue(cell, out int g)) { g = all.Count; cellOf[cell] = g; all.Add(new ColorGroup()); }
                // The tiny epsilon gives zero-area triangles a weight, so no group has W = 0.
                all[g].Add(triColors[f], area[f] + 1e-12);
                bucket[f] = g;
            }
            if (all.Count <= MaxColorBuckets) break;
        }
        // Computes the gamma-space means the distance checks read.
        foreach (var grp in all) grp.Refresh();

        var remaining = all.Count;
        // Each pass scans all live pairs, merges the closest one under ColorMergeDistance into the
        // lower index and marks the other as merged.
        while (remaining > 1)
        {
            int best = -1, other = -1;
            float bd = ColorMergeDistance;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].Into >= 0) continue;
                for (int j = i + 1; j < all.Count; j++)
                {
                    if (all[j].Into >= 0) continue;
                    var d = all[i].Distance(all[j]);
                    if (d < bd) { bd = d; best = i; other = j; }
                }
            }
            // Stops once no two remaining groups are closer than the limit.
            if (best < 0) break;
            all[best].Absorb(all[other]);
            all[other].Into = best;
            remaining--;
        }
        // Ignores the distance limit: the group with the least area is folded into its nearest
        // neighbour until at most MaxColorGroups remain.
        while (remaining > MaxColorGroups)
        {
            int smallest = -1;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].Into >= 0) continue;
                if (smallest < 0 || all[i].W < all[smallest].W) smallest = i;
            }
            int nearest = -1;
            float nd = float.MaxValue;
            for (int j = 0; j < all.Count; j++)
            {
                if (j == smallest || all[j].Into >= 0) continue;
                var d = all[smallest].Distance(all[j]);
                if (d < nd) { nd = d; nearest = j; }
            }
            all[nearest].Absorb(all[smallest]);
            all[smallest].Into = nearest;
            remaining--;
        }

        var result = new List<(List<int>, Color)>();
        var outIndex = new Dictionary<int, int>();
        for (int f = 0; f < cells; f++)
        {
            // A merged bucket is resolved to the final group by following Into until a group that
            // stands on its own is reached.
            int g = bucket[f];
            while (all[g].Into >= 0) g = all[g].Into;
            // Output groups are numbered by the first triangle that reaches them, and their color
            // is the linear area-weighted mean.
            if (!outIndex.TryGetValue(g, out int i)) { i = result.Count; outIndex[g] = i; result.Add((new List<int>(), all[g].Mean)); }
            result[i].Item1.Add(f);
        }
        return result;
    }

    // ---------- ORM maps ----------

    /// <summary>Roughness and metal of an ORM texture averaged on a 64×64 UV grid, plus the overall means.</summary>
    private sealed class OrmMap
    {
        /// <summary>
        /// The grid is 64 × 64 cells; Rough and Metal hold 0..1 values per cell, row by row.
        /// </summary>
        internal const int Size = 64;
        internal readonly float[] Rough = new float[Size * Size];
        internal readonly float[] Metal = new float[Size * Size];
        internal float MeanRough, MeanMetal;

        /// <summary>Grid cell of a UV; UVs are wrapped into 0..1.</summary>
        internal int Cell(Vector2 uv)
        {
            // Example: uv (1.25, -0.1) wraps to (0.25, 0.9), giving row 57 and column 16, so the
            // cell is 57 × 64 + 16 = 3664. NaN fails the range checks and becomes 0.
            var u = uv.x - Mathf.Floor(uv.x);
            var v = uv.y - Mathf.Floor(uv.y);
            if (!(u >= 0 && u <= 1)) u = 0;
            if (!(v >= 0 && v <= 1)) v = 0;
            return Mathf.Min(Size - 1, (int)(v * Size)) * Size + Mathf.Min(Size - 1, (int)(u * Size));
        }
    }

    /// <summary>
    /// The ORM map of a material's metallicRoughnessTexture. Per-UV sampling is only possible on
    /// texCoord 0 without a KHR_texture_transform.
    /// </summary>
    private static OrmMap OrmOf(Ctx ctx, int material, out bool byUv)
    {
        byUv = false;
        // A missing or out-of-range material, or one without a metallicRoughnessTexture, has no
        // ORM map.
        if (material < 0 || ctx.Json["materials"] is not JArray mats || material >= mats.Count) return null;
        var mt = ((mats[material] as JObject)?["pbrMetallicRoughness"] as JObject)?["metallicRoughnessTexture"] as JObject;
        if (mt?.Value<int?>("index") is not { } texture) return null;
        // When byUv is false, the map is still returned and its overall means are used instead of
        // per-triangle sampling.
        byUv = (mt.Value<int?>("texCoord") ?? 0) == 0 && (mt["extensions"] as JObject)?["KHR_texture_transform"] == null;
        return LoadOrm(ctx, texture);
    }

    /// <summary>
    /// Decodes an ORM texture once per file and across loads, keyed by where its bytes come from.
    /// </summary>
    private static OrmMap LoadOrm(Ctx ctx, int texture)
    {
        // A null entry also counts as a hit, so a failed texture is not decoded again within this
        // load.
        if (ctx.Orm.TryGetValue(texture, out var cached)) return cached;
        OrmMap result = null;
        try
        {
            if (ImageOf(ctx, texture, out var img))
            {
                // The key combines the image source with part, offset and length, e.g.
                // "buffer0@2048+51200" for an embedded slice. A null key disables cross-load
                // caching for this image.
                var key = TextureResolver.SourceKey(img.From, img.Part + "@" + img.Offset + "+" + img.Length);
                if (key == null || !OrmCache.TryGetValue(key, out result))
                {
                    using (BuildClock.Step("ORM-Texturen mitteln")) result = DecodeOrm(img);
                    if (key != null)
                    {
                        // At 512 entries the whole cache is emptied, not trimmed.
                        if (OrmCache.Count >= 512) OrmCache.Clear();
                        OrmCache[key] = result;
                    }
                    NetKeepAlive.Pump(false);
                }
                // A null map taken from the cross-load cache warns again on each load.
                if (result == null) ctx.Warnings.Add($"ORM-Textur '{img.Name}' nicht lesbar – Metall und Rauheit nur aus den Faktoren.");
            }
        }
        catch (Exception e)
        {
            ctx.Warnings.Add($"ORM-Textur {texture}: {e.Message}");
            result = null;
        }
        ctx.Orm[texture] = result;
        return result;
    }

    /// <summary>
    /// Sums G (roughness) and B (metallic) cell by cell against the grid Cell uses, plus the means.
    /// </summary>
    private static unsafe OrmMap DecodeOrm(ImageRef img)
    {
        var bytes = img.Bytes;
        // A slice of a shared buffer is copied out because the decoders take a whole byte array.
        if (img.Offset != 0 || img.Length != bytes.Length)
        {
            bytes = new byte[img.Length];
            Buffer.BlockCopy(img.Bytes, img.Offset, bytes, 0, img.Length);
        }
        Texture2D decoded = null;
        try
        {
            // Formats other than TGA go to ImageConversion.LoadImage as linear RGBA32. If that
            // fails, or the file is a .tga, Tga.Decode is tried instead.
            if ((img.Ext ?? "").ToLowerInvariant() != ".tga")
            {
                decoded = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
                if (!ImageConversion.LoadImage(decoded, bytes, false)) { Object.Destroy(decoded); decoded = null; }
            }
            decoded ??= Tga.Decode(bytes, true, out _);
            if (decoded == null || decoded.width <= 0 || decoded.height <= 0) return null;

            int w = decoded.width, h = decoded.height;
            //raw formats are read in place; everything else goes through GetPixels32
            int bpp = TextureResolver.PixelLayout(decoded.format, out _, out var gi, out var bi, out _);
            Color32[] px = null;
            byte* raw = null;
            if (bpp == 0) px = decoded.GetPixels32(0);
            else raw = (byte*)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(decoded.GetPixelData<byte>(0));
            var map = new OrmMap();
            var count = new int[OrmMap.Size * OrmMap.Size];
            // Samples every step-th pixel on both axes, keeping about 512 samples per axis at
            // most. Example: 2048×1024 gives step 4.
            int step = Mathf.Max(1, Mathf.Max(w, h) / 512);
            double sumR = 0, sumM = 0;
            long n = 0;
            for (int y = 0; y < h; y += step)
            {
                // Integer scaling maps a pixel row to a grid row. Example: h = 1024 and y = 600
                // give 600 × 64 / 1024 = 37, so the row offset is 37 × 64.
                int cellRow = (int)((long)y * OrmMap.Size / h) * OrmMap.Size;
                for (int x = 0; x < w; x += step)
                {
                    ReadGB(raw, px, w, bpp, gi, bi, x, y, out var g, out var b);
                    int cell = cellRow + (int)((long)x * OrmMap.Size / w);
                    map.Rough[cell] += g; map.Metal[cell] += b; count[cell]++;
                    sumR += g; sumM += b;
                    n++;
                }
            }
            if (n == 0) return null;
            // The means run over all sampled pixels, not over cells.
            map.MeanRough = (float)(sumR / n / 255);
            map.MeanMetal = (float)(sumM / n / 255);
            //cells the sampling step skipped take the pixel at their centre
            for (int c = 0; c < count.Length; c++)
                if (count[c] > 0) { map.Rough[c] /= 255 * count[c]; map.Metal[c] /= 255 * count[c]; }
                else
                {
                    // The centre pixel of cell column cx is (2·cx + 1)·w / 128. Example: cx = 5 on
                    // a 256-pixel-wide image gives x = 22, inside the cell's span 20..23.
                    int x = Mathf.Min(w - 1, ((c % OrmMap.Size) * 2 + 1) * w / (2 * OrmMap.Size)), y = Mathf.Min(h - 1, ((c / OrmMap.Size) * 2 + 1) * h / (2 * OrmMap.Size));
                    ReadGB(raw, px, w, bpp, gi, bi, x, y, out var g, out var b);
                    map.Rough[c] = g / 255f;
                    map.Metal[c] = b / 255f;
                }
            return map;
        }
        finally
        {
            // The decoded texture is destroyed on every path, including early returns.
            if (decoded != null) Object.Destroy(decoded);
        }
    }

    /// <summary>Green and blue channel of one pixel, from the Color32 array or the raw pixel data.</summary>
    private static unsafe void ReadGB(byte* p, Color32[] px, int w, int bpp, int gi, int bi, int x, int y, out int g, out int b)
    {
        if (px != null)
        {
            var c = px[y * w + x];
            g = c.g;
            b = c.b;
            return;
        }
        // Assumes tightly packed rows of w × bpp bytes; the offset is computed in long so large
        // images cannot overflow int.
        var a = p + ((long)y * w + x) * bpp;
        g = a[gi];
        b = a[bi];
    }
}
