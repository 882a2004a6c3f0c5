/*
 * Guesses which texture files belong to which material slots by comparing name tokens. Words
 * splits a name into lowercase tokens. KindOf labels a file as base, normal, emission, other or
 * ignored, mainly from its last token. Core strips one leading prefix and one trailing type
 * suffix. Score rates how well a material core matches a texture core. Suggest picks a base
 * texture for each neutral slot and then pairs normal and emission maps that share that texture's
 * stem. KindOf and Stem memoize results in shared static dictionaries that are cleared at 8192
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LorviNex.Build.Models;

// Rät aus Materialname + Texturdateiname zusammen, was zusammengehört – der Schalter
// »Rät von selbst«. Vergleich geht immer über die (getrimmten) Dateinamen-Tokens.
internal static class TextureMatcher
{
    // Wortlisten je Texturart.
    private static readonly HashSet<string> BaseWords = new()
    { "bc", "basecolor", "basecolour", "base", "albedo", "diffuse", "diff", "color", "colour", "col", "d", "c", "a", "alb", "maintex", "tex", "texture" };
    private static readonly HashSet<string> NormalWords = new()
    { "n", "nrm", "nor", "norm", "normal", "normals", "normalmap", "nm" };
    private static readonly HashSet<string> EmissionWords = new()
    { "e", "emission", "emissive", "emit", "glow", "illum" };
    /// <summary>
    /// Short tokens such as "r" and "m" only matter as the last token. Only the longer words also
    /// act anywhere in the name.
    /// </summary>
    private static readonly HashSet<string> IgnoreWords = new()
    { "rough", "roughness", "r", "metal", "metallic", "metalness", "m", "ao", "occlusion", "ambientocclusion", "height",
      "h", "disp", "displacement", "bump", "spec", "specular", "gloss", "glossiness", "mask", "maskmap", "orm", "arm", "rma", "mtsm",
      "opacity", "alpha", "sss", "cavity", "curvature", "id", "skybox", "sprite" };
    private static readonly HashSet<string> PreviewWords = new()
    { "preview", "previews", "thumb", "thumbs", "thumbnail", "thumbnails", "screenshot", "screenshots", "render", "renders" };
    // Signalnamen des Materials ohne Eigenanteil (t_, mi_ …) – beim Vergleich weggestrichen.
    private static readonly HashSet<string> Prefixes = new()
    { "t", "tx", "tex", "m", "mi", "mat", "mtl", "sm", "material",
      "lambert", "phong", "blinn", "standard" };

    // Allgemeine Materialnamen (default, Material …) tragen keine Ähnlichkeit mit der Textur.
    private static readonly HashSet<string> GenericWords = new()
    { "material", "materials", "mat", "mtl", "default", "lambert", "phong", "blinn", "standard", "initial",
      "shading", "group", "none", "no", "name", "unnamed", "untitled", "new", "surface", "shader",
      "forge", "model", "mesh", "object" };

    // Ergebnisse cachen; ein voller Cache wird geleert.
    private static readonly Dictionary<string, Kind> KindCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys compare ordinally, so "A.png" and "a.png" are cached separately.
    /// </summary>
    private static readonly Dictionary<string, string> StemCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Breaks at non-alphanumerics, at lower-to-upper changes and at letter/digit changes. For
    /// example, "T_BaseColor01.png" gives [t, base, color, 01]. Runs of capitals are not split.
    /// </summary>
    internal static List<string> Words(string? name)
    {
        var list = new List<string>(); var sb = new StringBuilder();
        // Material names pass through here too, so text after a last dot is dropped: "Mat.001"
        // yields [mat].
        var n = Path.GetFileNameWithoutExtension(name ?? "");
        for (var i = 0; i < n.Length; i++)
        {
            var ch = n[i];
            bool brk = !char.IsLetterOrDigit(ch) ||
                (i > 0 && char.IsUpper(ch) && char.IsLower(n[i - 1])           // BaseColor → base|Color
                 || i > 0 && char.IsDigit(ch) != char.IsDigit(n[i - 1]));     // t01 → t|01
            if (brk && sb.Length > 0) { list.Add(sb.ToString().ToLowerInvariant()); sb.Clear(); }
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        }
        if (sb.Length > 0) list.Add(sb.ToString().ToLowerInvariant());
        return list;
    }

    internal enum Kind { Base, Normal, Emission, Other, Ignore }

    /// <summary>
    /// Null is never cached, and only file names are stored.
    /// </summary>
    internal static Kind KindOf(string? file)
    {
        if (file == null) return KindOfWords(null); // Null unverändert – nur Texturen mit Datei werden gemerkt
        if (KindCache.TryGetValue(file, out var hit)) return hit;
        var kind = KindOfWords(file);
        if (KindCache.Count >= 8192) KindCache.Clear();
        KindCache[file] = kind;
        return kind;
    }

    private static Kind KindOfWords(string? file)
    {
        var w = Words(file);
        if (w.Count == 0) return Kind.Other;
        // Checked first, so a preview file is ignored whatever its other tokens are.
        if (w.Any(PreviewWords.Contains)) return Kind.Ignore; // Preview/Thumb …
        var last = w[^1];
        // The order decides mixed names. [rock, normal, roughness] ends with an ignore word, but
        // it contains "normal", so it becomes Normal.
        if (NormalWords.Contains(last) || w.Contains("normal") || w.Contains("normalmap")) return Kind.Normal;
        if (EmissionWords.Contains(last) || w.Contains("emission") || w.Contains("emissive")) return Kind.Emission;
        // Ganze Wörter, keine Teilstrings: eine Maske wird nie als Base-Color angenommen.
        if (IgnoreWords.Contains(last) || w.Contains("roughness") || w.Contains("metallic")
            || w.Contains("occlusion") || w.Contains("height") || w.Contains("skybox")) return Kind.Ignore;
        // Files that fit no list come out as Other, which Suggest still treats as a base
        // candidate.
        if (BaseWords.Contains(last) || w.Contains("basecolor") || w.Contains("albedo") || w.Contains("diffuse")) return Kind.Base;
        return Kind.Other;
    }

    // Token-Kern ohne Suffix (bc/n/e …) und ohne Slot-/Typ-Prefixe (t_bear_muscle.PNG → [bear, muscle]).
    internal static List<string> Core(string? name)
    {
        var w = Words(name);
        // One prefix is removed, and only when a token remains. For example, "T_Rock_N.png" gives
        // [t, rock, n], then [rock, n], then [rock].
        if (w.Count > 1 && Prefixes.Contains(w[0])) w.RemoveAt(0);
        if (w.Count > 1)
        {
            var last = w[^1];
            if (BaseWords.Contains(last) || NormalWords.Contains(last) || EmissionWords.Contains(last) || IgnoreWords.Contains(last))
                w.RemoveAt(w.Count - 1);
        }
        return w;
    }

    /// <summary>
    /// "T_Rock_BC.png" and "T_Rock_N.png" both give the stem "rock", which is how Suggest pairs
    /// maps with a base texture.
    /// </summary>
    private static string Stem(string? file)
    {
        if (file == null) return string.Join("_", Core(null));
        if (StemCache.TryGetValue(file, out var hit)) return hit;
        var stem = string.Join("_", Core(file));
        if (StemCache.Count >= 8192) StemCache.Clear();
        StemCache[file] = stem;
        return stem;
    }

    internal static string StemOf(string? file) => Stem(file);

    /// <summary>
    /// Needs at least one shared non-numeric token longer than one character; digit tokens add
    /// weight only after that. For example, "bear_muscle" against "t_bear_muscle_bc.png" scores
    /// 2×10 + 50 = 70. "pufferfish_tex_4" against "pufferfish_tex_1" scores 2×10 = 20 minus 25 =
    /// −5.
    /// </summary>
    internal static int Score(string? material, string? texture)
    {
        var m = Core(material);
        var t = Core(texture);
        if (m.Count == 0 || t.Count == 0) return 0;
        int common = m.Count(x => t.Contains(x) && x.Length > 1 && !x.All(char.IsDigit));
        if (common == 0) return 0;
        int common2 = common + m.Count(x => t.Contains(x) && x.All(char.IsDigit));
        int score = common2 * 10;
        if (m.Count == t.Count && common2 == m.Count) score += 50;
        else if (common2 == t.Count) score += 20;
        // Eine andere Nummer = anderer Eintrag (_tex_4 vs pufferfish_tex_1).
        var numM = m.Where(x => x.All(char.IsDigit)).Select(x => x.TrimStart('0')).ToList();
        var numT = t.Where(x => x.All(char.IsDigit)).Select(x => x.TrimStart('0')).ToList();
        if (numM.Count > 0 && numT.Count > 0 && !numM.SequenceEqual(numT)) score -= 25;
        return score;
    }

    /// <summary>
    /// A name whose tokens are all generic words, prefixes, single letters or digits counts as
    /// generic: "lambert2" gives [lambert, 2]. An empty name has no tokens and counts as generic.
    /// </summary>
    internal static bool Generic(string material) =>
        Words(material).All(w => GenericWords.Contains(w) || Prefixes.Contains(w) || w.Length == 1 || w.All(char.IsDigit));

    // Der »Rät von selbst«-Schalter: stammbasierte Zuordnung. Ein Material mit allgemeinem Namen
    // ohne Treffer nimmt eine Basistextur nur, wenn die Wahl eindeutig ist.
    internal static List<ModelSidecar.Mat> Suggest(
        IList<(string name, string? claimed, bool neutral, bool texlessExempt)> materials,
        IList<string> textures, string modelName)
    {
        var result = new List<ModelSidecar.Mat>();
        // Other files count as base candidates, while pureBases holds only files named as base
        // textures, for the fallbacks.
        var bases = textures.Where(t => KindOf(t) is Kind.Base or Kind.Other).ToList();
        var normals = textures.Where(t => KindOf(t) == Kind.Normal).ToList();
        var emissions = textures.Where(t => KindOf(t) == Kind.Emission).ToList();
        var pureBases = textures.Where(t => KindOf(t) == Kind.Base).ToList();

        foreach (var (materialName, claimed, neutral, texlessExempt) in materials)
        {
            if (!neutral) continue; // eingefärbte Slots bekommen keinen Vorschlag

            var effective = new ModelSidecar.Mat { Name = materialName };
            // A claimed texture skips the base search and serves only as the stem source for
            // normal and emission maps.
            string? m = claimed;

            // An exempt slot gets no base guess, but it can still get normal and emission maps
            // through its material name.
            if (m == null && !texlessExempt)
            {
                var generic = Generic(materialName);
                string? ghBase = null; int ghScore = 0;
                foreach (var t in bases)
                {
                    var s = Score(materialName, t);
                    if (materials.Count == 1) s = Math.Max(s, Score(modelName, t)); // einteilig: Name des Modells zählt
                    else if (generic)
                    {
                        // Sammelmodell mit allgemeinem Materialnamen: der Modellname zählt zur Hälfte.
                        var byModel = Score(modelName, t);
                        // The model name counts only at 20 or more, halved. For example, a model
                        // score of 70 lifts s to 35.
                        if (byModel >= 20) s = Math.Max(s, byModel / 2);
                    }
                    // The comparison is strict, so on a tie the earlier texture wins, and a score
                    // of zero or below is never chosen.
                    if (s > ghScore) { ghScore = s; ghBase = t; }
                }
                // Kein Namensbeleg: nur eine eindeutige Basistextur wird genommen.
                if (ghBase == null && generic)
                {
                    // Fallback order: the sole pure base, then the sole candidate, then the first
                    // pure base on a single-material model.
                    if (pureBases.Count == 1) ghBase = pureBases[0];
                    else if (bases.Count == 1) ghBase = bases[0];
                    else if (materials.Count == 1 && pureBases.Count > 0) ghBase = pureBases[0];
                }
                if (ghBase != null) { effective.BaseMap = ghBase; m = ghBase; }
            }

            // Normal- und Emissionsmap über denselben Stamm wie die Basistextur (sonst der Materialname).
            var stem = m != null ? Stem(m) : string.Join("_", Core(materialName));
            if (stem.Length > 0)
            {
                // Matches by stem, or takes the only normal map when the model has a single
                // material.
                var n = normals.FirstOrDefault(t => Stem(t) == stem)
                        ?? (materials.Count == 1 && normals.Count == 1 ? normals[0] : null);
                if (n != null) { effective.NormalMap = n; }
                var e = emissions.FirstOrDefault(t => Stem(t) == stem);
                if (e != null) { effective.EmissionMap = e; }
            }
            // Only slots that gained at least one map are returned. A claimed base alone adds no
            // entry.
            if (effective.BaseMap != null || effective.NormalMap != null || effective.EmissionMap != null)
                result.Add(effective);
        }
        return result;
    }
}
