/*
 * Reads a Wavefront OBJ file into one Unity mesh with one submesh per material group, placed on a
 * child "mesh" object under a new root GameObject. Load collects raw positions, UVs and normals,
 * merges face corners into shared output vertices and fan-triangulates polygons into the active
 * group. It calls ReadMtl for each mtllib line, which fills a name-keyed material dictionary that
 * Load then uses when it builds the renderer. Dependencies scans the same files only for the names
 * they reference, without building anything. Problems are added to the optional warnings list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace LorviNex.Build.Models;

/// <summary>
/// Wavefront OBJ importer (.obj/.mtl). Handles v/vt/vn/f with positive and negative indices,
/// n-gons and per-usemtl submeshes.
/// </summary>
internal static class ObjLoader
{
    internal static GameObject Load(string file, Transform parent, List<string> warnings)
    {
        string dir = Path.GetDirectoryName(file);
        // The raw OBJ lists (position, uv, normal) grow in file order; vertices, uv1 and normals
        // grow together, with one entry per unique corner.
        var position = new List<Vector3>();
        var uv = new List<Vector2>();
        var normal = new List<Vector3>();
        var vertices = new List<Vector3>();
        var uv1 = new List<Vector2>();
        var normals = new List<Vector3>();
        // Maps a corner's (position, uv, normal) index triple to its output vertex, so repeated
        // corners share one vertex.
        var vertexMap = new Dictionary<(int, int, int), int>();
        var groups = new List<(string Material, List<int> Tris)>();
        // A linear search returns the existing list for a name, so a repeated usemtl appends to
        // the same submesh instead of starting a new one.
        List<int> Group(string mat)
        {
            foreach (var g in groups) if (g.Material == mat) return g.Tris;
            var list = new List<int>(); groups.Add((mat, list)); return list;
        }
        var materials = new Dictionary<string, Material>(StringComparer.Ordinal);
        List<int> current = null;
        int faces = 0;
        string currentMat = "";
        bool hasNormals = false, hasUvs = false;

        foreach (string raw in File.ReadLines(file))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            string[] p = line.Split(Blank, StringSplitOptions.RemoveEmptyEntries);
            switch (p[0])
            {
                // X is negated here and for normals, which mirrors the model; the triangle winding
                // is reversed below to keep faces pointing outward.
                case "v":  position.Add(new Vector3(-F(p, 1), F(p, 2), F(p, 3))); break;
                case "vt": uv.Add(new Vector2(F(p, 1), F(p, 2))); break;
                case "vn": normal.Add(new Vector3(-F(p, 1), F(p, 2), F(p, 3))); break;
                case "usemtl":
                    // Material names may contain spaces, so the tokens are joined back with single
                    // spaces.
                    currentMat = p.Length > 1 ? string.Join(" ", p, 1, p.Length - 1) : "";
                    current = Group(currentMat);
                    break;
                case "mtllib":
                    if (p.Length > 1)
                    {
                        string mtl = Path.Combine(dir, string.Join(" ", p, 1, p.Length - 1));
                        // If the referenced file is missing, an .mtl with the OBJ's own base name
                        // is tried instead.
                        if (!File.Exists(mtl) && File.Exists(Path.ChangeExtension(file, ".mtl")))
                            mtl = Path.ChangeExtension(file, ".mtl");
                        ReadMtl(mtl, dir, materials, warnings);
                    }
                    break;
                case "f":
                {
                    // Faces that come before any usemtl go to the group with the empty name.
                    if (current == null) current = Group(currentMat);
                    faces++;
                    var corner = new List<int>();
                    for (int k = 1; k < p.Length; k++)
                    {
                        string[] vi = p[k].Split('/');
                        // Indices are resolved against the counts at this point in the file. With
                        // 10 positions, "3" gives 2 and "-1" gives 9.
                        int vpos = Index(vi[0], position.Count);
                        int vuv = vi.Length > 1 && vi[1].Length > 0 ? Index(vi[1], uv.Count) : -1;
                        int vn = vi.Length > 2 && vi[2].Length > 0 ? Index(vi[2], normal.Count) : -1;
                        // A corner with an unusable position is dropped, so a face left with fewer
                        // than three corners yields no triangle.
                        if (vpos < 0 || vpos >= position.Count) continue;
                        // A corner without a normal gets a key value unique to this face (-2 for
                        // face 1, -3 for face 2), so it is shared within the face but never across
                        // faces.
                        var key = (vpos, vuv, vn >= 0 ? vn : -1 - faces);
                        if (!vertexMap.TryGetValue(key, out int index))
                        {
                            index = vertices.Count;
                            vertices.Add(position[vpos]);
                            // UV or normal indices that are out of range store zero, but they
                            // still set the has-flags below.
                            uv1.Add(vuv >= 0 && vuv < uv.Count ? uv[vuv] : Vector2.zero);
                            normals.Add(vn >= 0 && vn < normal.Count ? normal[vn] : Vector3.zero);
                            hasUvs |= vuv >= 0;
                            hasNormals |= vn >= 0;
                            vertexMap[key] = index;
                        }
                        corner.Add(index);
                    }
                    // This is a fan from corner 0. A quad 0,1,2,3 gives (0,2,1) and (0,3,2),
                    // reversed to match the mirrored X.
                    for (int k = 1; k + 1 < corner.Count; k++)
                    {
                        current.Add(corner[0]);
                        current.Add(corner[k + 1]);
                        current.Add(corner[k]);
                    }

                    break;
                }
            }
        }

        var root = new GameObject(Path.GetFileNameWithoutExtension(file));
        root.transform.SetParent(parent, false);
        // The empty root is still returned, so the caller always gets an object.
        if (vertices.Count == 0) { warnings?.Add("OBJ ohne Flächen."); return root; }
        var mesh = new Mesh { name = root.name };
        // Above 65535 vertices the default 16-bit indices cannot address every vertex.
        if (vertices.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(vertices);
        if (hasUvs) mesh.SetUVs(0, uv1);
        // Groups without triangles are dropped before the submesh count is set, so submesh i and
        // material i stay aligned.
        groups.RemoveAll(g => g.Tris.Count == 0);
        mesh.subMeshCount = groups.Count;
        for (int i = 0; i < groups.Count; i++) mesh.SetTriangles(groups[i].Tris, i);
        // Once any corner has a normal, the whole normals list is used, including zero entries for
        // corners that had none.
        if (hasNormals) mesh.SetNormals(normals);
        else mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // Tangents are only computed when UVs exist, since they depend on them.
        if (hasUvs) mesh.RecalculateTangents();

        var shape = new GameObject("mesh");
        shape.transform.SetParent(root.transform, false);
        shape.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mats = new Material[groups.Count];
        for (int i = 0; i < groups.Count; i++)
        {
            // A group without an MTL entry gets a copy of the base material, which is cached so
            // later lookups of that name reuse it.
            if (!materials.TryGetValue(groups[i].Material, out var m))
            {
                m = new Material(Primitives.BaseMaterial)
                {
                    name = string.IsNullOrEmpty(groups[i].Material) ? "Forge_Model" : groups[i].Material,
                };
                materials[groups[i].Material] = m;
            }
            mats[i] = m;
        }
        shape.AddComponent<MeshRenderer>().sharedMaterials = mats;
        return root;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static int Index(string s, int count)
    {
        if (!int.TryParse(s, NumberStyles.Integer, Inv, out int i)) return -1;
        // Positive values are 1-based and negative ones count back from the end. An index of 0
        // maps to count, which is out of range.
        return i > 0 ? i - 1 : count + i;
    }

    /// <summary>
    /// A missing or unparsable token reads as 0.
    /// </summary>
    private static float F(string[] parts, int i) =>
        i < parts.Length && float.TryParse(parts[i], NumberStyles.Float, Inv, out float v) ? v : 0f;

    private static void ReadMtl(string file, string dir, Dictionary<string, Material> materials, List<string> warnings)
    {
        Material current = null;
        if (!File.Exists(file)) { warnings?.Add($"MTL '{Path.GetFileName(file)}' fehlt."); return; }
        foreach (string raw in File.ReadLines(file))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            string[] p = line.Split(Blank, StringSplitOptions.RemoveEmptyEntries);
            switch (p[0])
            {
                case "newmtl":
                    string name = p.Length > 1 ? string.Join(" ", p, 1, p.Length - 1) : "";
                    // Each newmtl starts from the base material with white color and smoothness
                    // 0.2, and replaces any earlier entry of the same name.
                    current = new Material(Primitives.BaseMaterial) { name = name };
                    current.SetColor("_BaseColor", Color.white);
                    current.SetFloat("_Smoothness", 0.2f);
                    materials[name] = current;
                    break;
                case "Kd":
                    if (current != null)
                    {
                        var c = current.GetColor("_BaseColor");
                        // The alpha from an earlier d or Tr line is kept.
                        current.SetColor("_BaseColor", new Color(F(p, 1), F(p, 2), F(p, 3), c.a));
                    }
                    break;
                case "d": case "Tr":
                    if (current != null)
                    {
                        // Tr is the inverse of d, so "Tr 0.25" gives alpha 0.75. Near-opaque
                        // values leave the material untouched.
                        float alpha = p[0] == "Tr" ? 1f - F(p, 1) : F(p, 1);
                        if (alpha < 0.999f)
                        {
                            var c = current.GetColor("_BaseColor");
                            c.a = alpha;
                            current.SetColor("_BaseColor", c);
                            LookApplier.MakeTransparent(current);
                        }
                    }

                    break;
                case "Ns":
                    // The specular exponent is square-rooted against 1000, so Ns 250 gives
                    // smoothness 0.5, and values above 1000 clamp to 1.
                    if (current != null) current.SetFloat("_Smoothness", Mathf.Clamp01(Mathf.Sqrt(F(p, 1) / 1000f)));
                    break;
                case "Ke":
                    if (current != null)
                    {
                        var ke = new Color(F(p, 1), F(p, 2), F(p, 3));
                        // Near-black emission is ignored, so emission stays off.
                        if (ke.maxColorComponent > 0.001f) { current.EnableKeyword("_EMISSION"); current.SetColor("_EmissionColor", ke); }
                    }
                    break;
                case "map_Kd": case "map_Ke": case "map_Bump": case "map_bump": case "bump": case "norm":
                    if (current == null) break;
                    // The last token is taken as the path, which skips any options in front of it.
                    string raw2 = p[p.Length - 1];
                    // Color maps load as sRGB, while bump and normal maps load as linear data.
                    bool linear = p[0] != "map_Kd" && p[0] != "map_Ke";
                    string tex = TextureResolver.Find(dir, raw2);
                    if (tex == null) { warnings?.Add($"Bild '{Path.GetFileName(raw2.Replace('\\', '/'))}' fehlt – Ordner mit den Texturen mit auswählen."); break; }
                    var texture = TextureResolver.Load(tex, linear, warnings);
                    if (texture == null) break;
                    if (p[0] == "map_Kd") ModelSidecar.SetBase(current, texture);
                    else if (p[0] == "map_Ke")
                    {
                        // Emission is skipped when it is the texture already set as the base map.
                        if (current.GetTexture("_BaseMap") != texture) ModelSidecar.SetEmission(current, texture);
                    }
                    else if (TextureMatcher.KindOf(tex) != TextureMatcher.Kind.Ignore || p[0] == "norm") ModelSidecar.SetNormal(current, texture);
                    break;
            }
        }
    }

    private static readonly char[] Blank = { ' ', '\t' };

    /// <summary>
    /// Returns the mtllib names and texture names as written, unresolved. Unlike Load, there is no
    /// fallback .mtl, and a line counts only when it starts with "mtllib " followed by a space.
    /// </summary>
    internal static List<string> Dependencies(string file)
    {
        var list = new List<string>();
        string dir = Path.GetDirectoryName(file);
        foreach (string raw in File.ReadLines(file))
        {
            string line = raw.Trim();
            if (!line.StartsWith("mtllib ", StringComparison.Ordinal)) continue;
            string name = line.Substring(7).Trim();
            list.Add(name);
            string mtl = Path.Combine(dir, name);
            if (File.Exists(mtl))
                foreach (string l in File.ReadLines(mtl))
                {
                    string t = l.Trim();
                    if (!t.StartsWith("map_", StringComparison.Ordinal) && !t.StartsWith("bump ", StringComparison.Ordinal) &&
                        !t.StartsWith("norm ", StringComparison.Ordinal)) continue;
                    string[] p = t.Split(Blank, StringSplitOptions.RemoveEmptyEntries);
                    // Like ReadMtl, the last token is treated as the file name.
                    if (p.Length > 1) list.Add(p[p.Length - 1]);
                }
        }

        return list;
    }
}
