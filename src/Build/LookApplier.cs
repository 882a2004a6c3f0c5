/*
 * Turns an appearance spec into fresh materials on every mesh renderer under a game object,
 * building procedural pattern textures or loading image files as needed. Apply resolves the
 * texture, optionally rewrites mesh UVs to a metre-based projection, then calls Make once per
 * material slot. Make, PatternTexture and LoadTexture each keep a static cache, keyed on
 * everything that shapes their output, so repeated builds reuse objects. Texture references are
 * resolved against the active map folder first and then the shared library folder. SyncTextures
 * copies resolved files into the map folder and rewrites each reference to a map-relative path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using LorviNex.Format;
using LorviNex.Generation;
using UnityEngine;

namespace LorviNex.Build;

/// <summary>
/// Applies appearance specs to built objects: builds fresh URP materials (never mutating
/// the shared source materials), projects world-space UVs on primitive meshes and
/// loads textures from disk with a modification-time cache.
/// </summary>
internal static class LookApplier
{
    /// <summary>
    /// Cached localised palette; _paletteLoc holds the Loc.Version it was built for, and -1 means
    /// it has never been built.
    /// </summary>
    private static (string Key, string Name, Color Value)[] _palette;
    private static int _paletteLoc = -1;

    internal static (string Key, string Name, Color Value)[] Palette
    {
        get
        {
            // Rebuild when the language changes so the palette combos follow it.
            if (_palette != null && _paletteLoc == Loc.Version) return _palette;
            // One entry per CtColors row, keeping key and colour but choosing the display name for
            // the current language.
            var p = new (string, string, Color)[CtColors.Length];
            for (var i = 0; i < CtColors.Length; i++)
                p[i] = (CtColors[i].Key, Loc.Tr(CtColors[i].De, CtColors[i].En), CtColors[i].Value);
            _paletteLoc = Loc.Version;
            return _palette = p;
        }
    }

    /// <summary>
    /// Key, German name, English name and colour; TryParse accepts any of the three names, ignoring
    /// case.
    /// </summary>
    private static readonly (string Key, string De, string En, Color Value)[] CtColors =
    {
        ("rot", "Rot", "Red", Hex("#E8403A")),
        ("orange", "Orange", "Orange", Hex("#FF8A1F")),
        ("gelb", "Gelb", "Yellow", Hex("#FFD23A")),
        ("gruen", "Grün", "Green", Hex("#5BC94A")),
        ("tuerkis", "Türkis", "Teal", Hex("#2EC8C0")),
        ("blau", "Blau", "Blue", Hex("#3A7BEA")),
        ("lila", "Lila", "Purple", Hex("#8E5BE8")),
        ("pink", "Pink", "Pink", Hex("#FF5FB0")),
        ("weiss", "Weiß", "White", Hex("#F4F4F4")),
        ("grau", "Grau", "Gray", Hex("#8A8F98")),
        ("schwarz", "Schwarz", "Black", Hex("#26282C")),
        ("braun", "Braun", "Brown", Hex("#8B5A2B"))
    };
    /// <summary>
    /// PatternTexture rejects any name outside this list, but "solid" never reaches it because
    /// HasPattern treats it as no pattern.
    /// </summary>
    internal static readonly string[] Patterns =
        { "solid", "stripes", "diagonal", "checker", "dots", "grid", "zigzag" };

    /// <summary>Meshes shared with primitive-source assets (never modified in place).</summary>
    internal static readonly HashSet<Mesh> SharedMeshes = new();

    /// <summary>
    /// Keyed by source material ID, serialised look, texture ID and world-UV flag (see Make).
    /// </summary>
    private static readonly Dictionary<string, Material> MaterialCache = new();
    /// <summary>
    /// Keyed by pattern name plus both colours' RGB hex, with a "~" mark for low alpha.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> PatternCache = new();
    /// <summary>
    /// Keyed by full file path, ignoring case; holds the file's UTC write time so a changed file is
    /// reloaded.
    /// </summary>
    private static readonly Dictionary<string, (DateTime, Texture2D)> FileCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every material Make has created and cached so far.
    /// </summary>
    internal static IEnumerable<Material> ForgeMade => MaterialCache.Values;

    /// <summary>
    /// Glow of zero or below counts as unset, and Cutout only counts when true; Pixel, Tiling,
    /// PatternSize, Color2 or GlowColor set alone still leave the look empty.
    /// </summary>
    internal static bool IsEmpty(LookSpec l) =>
        l == null ||
        (string.IsNullOrWhiteSpace(l.Color) && string.IsNullOrWhiteSpace(l.Pattern) && string.IsNullOrWhiteSpace(l.Texture)
         && l.Smoothness == null && l.Metallic == null && (l.Glow ?? 0) <= 0 && l.Opacity == null && l.Cutout != true);

    /// <summary>
    /// True for a colour that asks for full transparency ("transparent", "durchsichtig" or "none").
    /// </summary>
    internal static bool IsClear(string color)
    {
        // Whitespace around the word is ignored, and so is case.
        return !string.IsNullOrWhiteSpace(color)
               && (string.Equals(color.Trim(), "transparent", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(color.Trim(), "durchsichtig", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(color.Trim(), "none", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True when the look needs a (possibly procedural) texture.</summary>
    private static bool NeedsTexture(LookSpec l) => !string.IsNullOrWhiteSpace(l.Texture) || HasPattern(l);

    /// <summary>A pattern 'solid' (or none at all) has no texture to draw.</summary>
    private static bool HasPattern(LookSpec l) =>
        !string.IsNullOrWhiteSpace(l.Pattern) && !string.Equals(l.Pattern, "solid", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Applies the look to every renderer under <paramref name="go"/>; returns how many
    /// renderers received a fresh material.
    /// </summary>
    internal static int Apply(GameObject go, LookSpec look, BuildReport report = null, string id = null, bool worldUv = false)
    {
        if (go == null || IsEmpty(look)) return 0;

        Texture2D tex = null;
        // An image texture takes precedence over a pattern; if the file cannot be found, only a
        // warning is given and there is no fallback to the pattern.
        if (!string.IsNullOrWhiteSpace(look.Texture))
        {
            tex = LoadTexture(look.Texture, out var tried);
            if (tex == null) report?.Warn($"'{id}': Textur '{look.Texture}' nicht gefunden (gesucht: {tried}).");
        }
        else if (HasPattern(look)) tex = PatternTexture(look, report, id);

        // These settings change the texture object itself, which the caches share, so every look
        // using the same texture gets point filtering too.
        if (tex != null && look.Pixel == true)
        {
            tex.filterMode = FilterMode.Point;
            tex.anisoLevel = 0;
        }

        // UVs are rewritten before any material is made, and only when a texture will actually be
        // sampled.
        if (worldUv && tex != null) ProjectUvs(go, look.AlignWorld == true);

        var made = 0;
        // The ??= below serialises the look only when the first material slot is reached, and only
        // once for the whole call.
        string lookJson = null; // cache-key fragment, serialised once
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            // Sprites, particles, lines and other renderer types keep their materials.
            if (r is not (MeshRenderer or SkinnedMeshRenderer)) continue;
            var mats = r.sharedMaterials;
            for (var i = 0; i < mats.Length; i++)
            {
                var built = Make(mats[i], look, lookJson ??= JsonConvert.SerializeObject(look), tex, worldUv, report, id);
                if (built == null) continue;
                mats[i] = built;
                // This counts material slots, so a renderer with three slots adds three to the
                // result.
                made++;
            }
            r.sharedMaterials = mats;
        }
        return made;
    }

    private static Material Make(Material source, LookSpec look, string lookJson, Texture2D tex, bool worldUv,
        BuildReport report, string id)
    {
        // Keyed by the serialised spec + texture + source material, so an edited look rebuilds.
        var key = (source != null ? source.GetInstanceID() : 0) + "|" + lookJson + "|"
                  + (tex != null ? tex.GetInstanceID() : 0) + "|" + worldUv;
        // The != null check also catches a cached material that has since been destroyed, which
        // then gets rebuilt under the same key.
        if (MaterialCache.TryGetValue(key, out var cached) && cached != null) return cached;

        // Copy the source only when it is already URP, so its tinted base colour carries
        // over; otherwise build from the plain base material.
        var srcUrp = source != null && source.shader != null
                     && source.shader.name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal)
                     && (source.HasProperty("_BaseColor") || source.HasProperty("_Color"));
        // A non-URP source always has its base map replaced. A URP copy keeps its own base map
        // unless the look sets a texture, a pattern or a colour, so a look that only changes
        // smoothness leaves the texture alone.
        var applyTexture = !srcUrp || NeedsTexture(look) || !string.IsNullOrWhiteSpace(look.Color);
        var m = srcUrp ? new Material(source) : new Material(Primitives.BaseMaterial);
        m.name = source != null ? source.name : "Forge_Look";

        // wanted stays white unless a real colour parses; a clear colour counts as unparsed here,
        // and only Opacity makes the material see-through.
        var wanted = Color.white;
        var parsed = !string.IsNullOrWhiteSpace(look.Color) && !IsClear(look.Color);
        if (parsed && !TryParse(look.Color, out wanted))
        {
            report?.Warn($"'{id}': Farbe '{look.Color}' unbekannt.");
            parsed = false; wanted = Color.white;
        }

        // With applyTexture set but no texture, _BaseMap is set to null, which removes any texture
        // copied from the source.
        if (applyTexture && m.HasProperty("_BaseMap"))
        {
            m.SetTexture("_BaseMap", tex);
            if (tex != null)
            {
                // Tiling sets the size of one repeat in metres for image textures,
                // PatternSize for the procedural ones.
                var metresPerRepeat = !string.IsNullOrWhiteSpace(look.Texture)
                    ? Mathf.Max(0.05f, look.Tiling ?? 4f)
                    : Mathf.Max(0.05f, look.PatternSize ?? 2f);
                // World-projected UVs are in metres; object-local UVs keep their own scale.
                var scale = worldUv ? new Vector2(1f / metresPerRepeat, 1f / metresPerRepeat) : Vector2.one;
                // With Tiling 4 on world UVs the scale is 0.25, so one repeat spans 4 metres; 0.05
                // m is the smallest repeat allowed.
                m.SetTextureScale("_BaseMap", scale);
                m.SetTextureOffset("_BaseMap", Vector2.zero);
            }
        }
        // A procedural pattern already has its colours baked into the texture, so it gets a white
        // tint. Otherwise the parsed colour is used, then the URP copy's own base colour, then
        // white.
        var tint = HasPattern(look) && string.IsNullOrWhiteSpace(look.Texture) ? Color.white
                 : parsed ? wanted
                 : srcUrp ? Base(m) : Color.white;
        var alpha = Mathf.Clamp01(look.Opacity ?? 1f);
        tint.a = alpha;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
        if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
        // The source's normal map is dropped whenever the base map is replaced, so it is not kept
        // under a different surface.
        if (applyTexture && m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);

        if (look.Smoothness != null && m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", Mathf.Clamp01(look.Smoothness.Value));
        if (look.Metallic != null && m.HasProperty("_Metallic")) m.SetFloat("_Metallic", Mathf.Clamp01(look.Metallic.Value));
        var glow = look.Glow ?? 0f;
        if (glow > 0f && m.HasProperty("_EmissionColor"))
        {
            var glowSolid = parsed ? wanted : Color.white;
            // GlowColor is used when it parses; otherwise the main colour (or white) is used. With
            // glow 2 and a red look, emission is red times 2, and the factor is capped at 10.
            var emit = string.IsNullOrWhiteSpace(look.GlowColor) ? glowSolid
                                   : TryParse(look.GlowColor, out var gc) ? gc : glowSolid;
            m.EnableKeyword("_EMISSION");
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            m.SetColor("_EmissionColor", emit * Mathf.Clamp(glow, 0f, 10f));
        }

        // Opacity below 0.999 wins; a look that asks for both transparency and cutout only becomes
        // transparent.
        if (alpha < 0.999f) MakeTransparent(m);
        else if (look.Cutout == true) MakeCutout(m);

        MaterialCache[key] = m;
        return m;
    }

    // Which colour property actually feeds the shader: URP uses `_BaseColor`,
    // Standard uses `_Color`. Keying the read off the material's own properties means a
    // material missing a property can never make us touch a property it does not have.
    private static Color Base(Material m) =>
        m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;

    /// <summary>Surface-type transparent on a (fresh) URP/Lit material.</summary>
    internal static void MakeTransparent(Material m)
    {
        // _Surface 1 selects transparent in URP Lit; _Blend 0 selects alpha blending.
        if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
        if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);
        m.SetOverrideTag("RenderType", "Transparent");
        if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (m.HasProperty("_SrcBlendAlpha")) m.SetFloat("_SrcBlendAlpha", (float)UnityEngine.Rendering.BlendMode.One);
        if (m.HasProperty("_DstBlendAlpha")) m.SetFloat("_DstBlendAlpha", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.DisableKeyword("_ALPHATEST_ON");
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        // With these passes off, the transparent surface writes no depth prepass and casts no
        // shadow.
        m.SetShaderPassEnabled("DepthOnly", false);
        m.SetShaderPassEnabled("ShadowCaster", false);
    }

    /// <summary>Cutout (alpha-clipped) URP/Lit material.</summary>
    internal static void MakeCutout(Material m)
    {
        // Pixels with alpha below 0.5 are discarded. _Cull 0 turns off back-face culling, and
        // doubleSidedGI matches that for lighting.
        if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 1f);
        if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", 0.5f);
        if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
        m.EnableKeyword("_ALPHATEST_ON");
        m.SetOverrideTag("RenderType", "TransparentCutout");
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
        m.doubleSidedGI = true;
    }

    /// <summary>Procedural, tileable pattern texture (no bundled image needed).</summary>
    private static Texture2D PatternTexture(LookSpec look, BuildReport report, string id)
    {
        // The name is trimmed and lowercased before the lookup, so " Dots " is accepted.
        var pat = look.Pattern.Trim().ToLowerInvariant();
        if (Array.IndexOf(Patterns, pat) < 0) { report?.Warn($"'{id}': Muster '{look.Pattern}' unbekannt ({string.Join(", ", Patterns)})."); return null; }

        // A clear colour takes the other colour's RGB with zero alpha.
        var colorClear = IsClear(look.Color);
        // Clearness is checked before parsing, so "transparent" is never passed to TryParse.
        var colorClear2 = IsClear(look.Color2);
        var c = Color.white;
        // A missing Color parses as "weiss", the white palette entry.
        if (!colorClear && !TryParse(look.Color ?? "weiss", out c)) c = Color.white;
        Color c2;
        if (colorClear2) c2 = Color.clear;
        else if (string.IsNullOrWhiteSpace(look.Color2) || !TryParse(look.Color2, out c2))
            c2 = c.grayscale > 0.75f ? Hex("#26282C") : Hex("#F4F4F4");
        // The order matters: c takes c2's RGB before c2 might become clear. With Color
        // "transparent" and Color2 "blau", c ends up blue with zero alpha, so filtered edges blend
        // towards the same hue.
        if (colorClear) c = new Color(c2.r, c2.g, c2.b, 0f);
        if (colorClear2) c2 = new Color(c.r, c.g, c.b, 0f);

        // ToHex drops alpha, so "~" marks a colour with alpha below 0.5; a clear first colour and
        // a solid blue second give a key such as "dots|#3A7BEA~|#3A7BEA".
        var key = pat + "|" + ToHex(c) + (c.a < 0.5f ? "~" : "") + "|" + ToHex(c2) + (c2.a < 0.5f ? "~" : "");
        if (PatternCache.TryGetValue(key, out var cached) && cached != null) return cached;

        // One 128-pixel tile holds exactly one repeat of the pattern, and PatternSize scales that
        // repeat in Make.
        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, mipChain: true) { name = "Forge_" + key };
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;
        var pix = new Color32[128 * 128];
        Color32 c32 = c, c232 = c2;
        for (var y = 0; y < 128; y++)
            for (var x = 0; x < 128; x++)
            {
                var u = (x + 0.5f) / 128f; // 0..1 across the face (bottom left of the image first)
                var v = (y + 0.5f) / 128f;
                // Stripes fill the right half. Checker makes 2×2 cells. Dots draw a centred disc
                // of radius 0.28. Grid draws a 0.06-wide border. Zigzag fills below a triangle
                // wave that rises from 0.35 at the edges to 0.65 in the middle.
                var second = pat switch
                {
                    "stripes" => u >= 0.5f,
                    "diagonal" => Mathf.Repeat(u + v, 1f) >= 0.5f,
                    "checker" => (u >= 0.5f) != (v >= 0.5f),
                    "dots" => (u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f) < 0.28f * 0.28f,
                    "grid" => u < 0.06f || u > 0.94f || v < 0.06f || v > 0.94f,
                    "zigzag" => v < 0.35f + 0.3f * (1f - Mathf.Abs(u * 2f - 1f)),
                    _ => false
                };
                // Pixels are stored row by row from the bottom, the order SetPixels32 expects.
                pix[y * 128 + x] = second ? c232 : c32;
            }
        tex.SetPixels32(pix);
        // Mipmaps are built now and the CPU copy is released, so this texture's pixels cannot be
        // read or changed later.
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        PatternCache[key] = tex;
        return tex;
    }

    /// <summary>The folder that holds the asset library.</summary>
    internal static string MapsRoot =>
        Path.GetDirectoryName(AssetLibrary.LibraryDir) ?? ".";

    /// <summary>The shared `_textures` folder next to the library.</summary>
    internal static string LibraryTextures => Path.Combine(MapsRoot, "_textures");

    /// <summary>The resolved path for a texture reference, or null.</summary>
    internal static string ResolveTexture(string name, out string tried)
    {
        // Search order: a rooted path is tried alone. Otherwise the path under the map folder, the
        // file name in the map's textures folder, the path under the library textures, and then
        // the file name there. For "stone/a.png" the second and fourth candidates use just
        // "a.png".
        var paths = new List<string>();
        if (Path.IsPathRooted(name)) paths.Add(name);
        else
        {
            var mapDir = RuntimeGenerator.ActiveMapDir;
            if (!string.IsNullOrEmpty(mapDir))
            {
                paths.Add(Path.Combine(mapDir, name));
                paths.Add(Path.Combine(mapDir, "textures", Path.GetFileName(name)));
            }
            paths.Add(Path.Combine(LibraryTextures, name));
            paths.Add(Path.Combine(LibraryTextures, Path.GetFileName(name)));
        }
        // The candidate list is returned for the warning in Apply, whether or not a file is found.
        tried = string.Join(" | ", paths);
        foreach (var p in paths)
        {
            // The first existing file wins and is returned as a full path, which is also the
            // FileCache key.
            if (File.Exists(p)) return Path.GetFullPath(p);
        }
        return null;
    }

    internal static Texture2D LoadTexture(string name, out string tried)
    {
        var path = ResolveTexture(name, out tried);
        if (path == null) return null;

        // A changed write time makes the entry miss, so an edited file is loaded again.
        var stamp = File.GetLastWriteTimeUtc(path);
        if (FileCache.TryGetValue(path, out var cachedEntry) && cachedEntry.Item2 != null && cachedEntry.Item1 == stamp)
            return cachedEntry.Item2;

        // The 2×2 size is replaced by the image's real size inside LoadImage.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true) { name = Path.GetFileNameWithoutExtension(path) };
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;
        // The image stays readable on the CPU. On a load failure the texture is destroyed and
        // nothing is cached, so the next call tries again.
        if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path), markNonReadable: false))
        {
            UnityEngine.Object.Destroy(tex);
            return null;
        }
        FileCache[path] = (stamp, tex);
        return tex;
    }

    /// <summary>The map folder's `textures` dir, then the library: (name, source).</summary>
    internal static List<(string Name, string Source)> ListTextures()
    {
        // Cached for two seconds per map folder, so repeated calls do not rescan the disk.
        if (_listCache != null && Time.unscaledTime - _listTime < 2f && _listDir == RuntimeGenerator.ActiveMapDir)
            return _listCache;
        // The cache is also dropped when the active map folder changes; the initial _listTime of
        // -10 makes the timer alone already allow a first scan.
        _listTime = Time.unscaledTime; _listDir = RuntimeGenerator.ActiveMapDir;
        var r = _listCache = new List<(string, string)>();
        void Scan(string dir, string prefix, string source)
        {
            if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.GetFiles(dir))
            {
                var ext = Path.GetExtension(f).ToLowerInvariant();
                // Only the top level of each folder is scanned, and the extension check ignores
                // case.
                if (ext is ".png" or ".jpg" or ".jpeg") r.Add((prefix + Path.GetFileName(f), source));
            }
        }
        var mapDir = RuntimeGenerator.ActiveMapDir;
        // Map textures get the "textures/" prefix, so the name resolves through the first
        // candidate in ResolveTexture.
        if (!string.IsNullOrEmpty(mapDir)) Scan(Path.Combine(mapDir, "textures"), "textures/", "Karte");
        Scan(LibraryTextures, "", "Bibliothek");
        return r;
    }
    /// <summary>
    /// Results of the last ListTextures scan, with the time and map folder it was made for.
    /// </summary>
    private static List<(string Name, string Source)> _listCache;
    private static float _listTime = -10f;
    private static string _listDir;

    /// <summary>Copies every referenced texture next to the map and rewrites the refs.</summary>
    internal static string SyncTextures(PeakMap map, string mapDir)
    {
        // Returns null when nothing was copied; the message is only returned when at least one
        // file was copied.
        if (map == null || string.IsNullOrEmpty(mapDir)) return null;
        var specs = new List<LookSpec>();
        // Looks come from terrain, props and the looks of prop emitters; material definitions are
        // handled further down.
        foreach (var t in map.Terrain) if (t.Look != null) specs.Add(t.Look);
        foreach (var pr in map.Props)
        {
            if (pr.Look != null) specs.Add(pr.Look);
            if (pr.Emit?.Look != null) specs.Add(pr.Emit.Look);
        }
        int copied = 0;
        string Sync(string texture)
        {
            if (string.IsNullOrWhiteSpace(texture)) return texture;
            // References that do not resolve are left exactly as written.
            var src = ResolveTexture(texture, out _);
            if (src == null) return texture;
            var dest = Path.Combine(mapDir, "textures", Path.GetFileName(src));
            // No copy is made when the resolved file already sits at the destination.
            if (!string.Equals(Path.GetFullPath(dest), src, StringComparison.OrdinalIgnoreCase))
                {
                  Directory.CreateDirectory(Path.GetDirectoryName(dest));
                  // A destination file of equal size is treated as up to date and not copied
                  // again.
                  if (!File.Exists(dest) || new FileInfo(dest).Length != new FileInfo(src).Length)
                      { File.Copy(src, dest, true); copied++; }
                }
            // Every resolved reference is rewritten to this map-relative form, whether or not a
            // copy happened.
            return "textures/" + Path.GetFileName(src);
        }
        foreach (var l in specs) l.Texture = Sync(l.Texture);
        foreach (var d in map.Materials?.Values ?? Enumerable.Empty<MaterialDefSpec>())
            if (d != null) d.Texture = Sync(d.Texture);
        return copied > 0 ? Loc.Tr($"{copied} Textur(en) in den Kartenordner kopiert.", $"Copied {copied} texture(s) into the map folder.") : null;
    }

    /// <summary>Projects world-space tri-planar UVs onto readable primitive meshes.</summary>
    internal static void ProjectUvs(GameObject go, bool alignWorld = false)
    {
        // Meshes that are not readable keep their UVs, because their vertices cannot be read.
        foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
        {
            var mesh = mf.sharedMesh;
            if (mesh == null || !mesh.isReadable) continue;
            // A mesh from SharedMeshes is cloned before any UVs are written, so other objects
            // using the original keep their UVs.
            if (SharedMeshes.Contains(mesh))
            {
                mesh = UnityEngine.Object.Instantiate(mesh);
                mesh.name = mf.sharedMesh.name + " (Forge)"; // keep the original mesh asset intact
                mf.sharedMesh = mesh;
            }
            // Vertices are scaled but not rotated, so the projection follows the object's axes,
            // measured in world metres.
            var scale = mf.transform.lossyScale;
            // Aligned to the world, the object's position shifts the projection too.
            var worldOffset = alignWorld ? mf.transform.position : Vector3.zero;
            var verts = mesh.vertices;
            var normals = mesh.normals;
            // Normals are recalculated when missing or mismatched, so the loop can index them per
            // vertex.
            if (normals == null || normals.Length != verts.Length) { mesh.RecalculateNormals(); normals = mesh.normals; }
            var uvs = new Vector2[verts.Length];
            for (var i = 0; i < verts.Length; i++)
            {
                var p = Vector3.Scale(verts[i], scale) + worldOffset;
                // Dividing by scale bends the normal the way the scaled surface faces; the 1e-4
                // floor avoids division by zero on a flattened axis.
                var n = new Vector3(
                    normals[i].x / Mathf.Max(1e-4f, Mathf.Abs(scale.x)),
                    normals[i].y / Mathf.Max(1e-4f, Mathf.Abs(scale.y)),
                    normals[i].z / Mathf.Max(1e-4f, Mathf.Abs(scale.z)));
                var ax = Mathf.Abs(n.x); var ay = Mathf.Abs(n.y); var az = Mathf.Abs(n.z);
                // The dominant normal axis picks the plane, with ties going to Y, then X. On the
                // top of a cube scaled (2,1,4), vertex (0.5,0.5,0.5) maps to UV (1,2).
                uvs[i] = ay >= ax && ay >= az ? new Vector2(p.x, p.z)
                       : ax >= az ? new Vector2(p.z, p.y) : new Vector2(p.x, p.y);
            }
            mesh.uv = uvs;
        }
    }

    // ---------------- colour helpers ----------------

    internal static bool TryParse(string value, out Color color)
    {
        // A palette name wins over hex, and "grey" is mapped to "gray" first so it matches the
        // English palette name.
        color = Color.white;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var s = value.Trim();
        if (string.Equals(s, "grey", StringComparison.OrdinalIgnoreCase)) s = "gray";
        foreach (var c in CtColors)
            if (string.Equals(c.Key, s, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.De, s, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.En, s, StringComparison.OrdinalIgnoreCase))
            { color = c.Value; return true; }
        // A bare hex such as "FF8A1F" gets its '#' added, so both forms parse.
        if (!s.StartsWith('#')) s = "#" + s;
        return ColorUtility.TryParseHtmlString(s, out color);
    }

    /// <summary>
    /// Only RGB is written; alpha is lost, which is why PatternTexture adds its own marker.
    /// </summary>
    internal static string ToHex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);

    /// <summary>
    /// The parse result is ignored; this is only called with the fixed literals in this class.
    /// </summary>
    private static Color Hex(string hex)
    {
        ColorUtility.TryParseHtmlString(hex, out var c);
        return c;
    }
}
