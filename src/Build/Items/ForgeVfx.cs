using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace LorviNex.Build.Items;

/// <summary>
/// The visible side of shots and abilities: elements with their colours, muzzle flashes, impacts,
/// thruster flames and plain solid materials for lines and markers. Effects are built from
/// primitives, a light and a trail, and fade out by themselves.
/// </summary>
internal static class ForgeVfx
{
    /// <summary>An elemental flavour of a shot: its glow, its dark core and its spark colour.</summary>
    internal sealed class Element
    {
        internal string Id, Name, Desc;
        internal Color Glow, Dark, Spark;
    }

    private static readonly Element[] All =
    {
        Make("fire", "Feuer", "Fire", "Flammen, Glut und eine rote Spur.", "Flames, embers and a red trail.", "#ff7a1a", "#7a1600", "#ffe08a"),
        Make("frost", "Frost", "Frost", "Eisblaues Schimmern und eine kalte Spur.", "An ice-blue shimmer and a cold trail.", "#8fd8ff", "#1d4f8a", "#f2fbff"),
        Make("lightning", "Blitz", "Lightning", "Grelle Funken und ein zuckendes Licht.", "Bright sparks and a flickering light.", "#fff36b", "#5b58ff", "#ffffff"),
        Make("poison", "Gift", "Poison", "Giftgrüner Nebel.", "Toxic green haze.", "#7dff4f", "#1f5a12", "#e4ffb8"),
        Make("arcane", "Arkan", "Arcane", "Violettes Leuchten wie ein Zauber.", "A violet glow like a spell.", "#c07bff", "#3a0d6b", "#f3e3ff"),
        Make("shadow", "Schatten", "Shadow", "Ein dunkler Kern mit violettem Rand.", "A dark core with a violet rim.", "#7b3fb8", "#0b0412", "#c9a6ff"),
    };

    private static Element Make(string id, string de, string en, string descDe, string descEn, string glow, string dark, string spark) =>
        new Element
        {
            Id = id, Name = Loc.Tr(de, en), Desc = Loc.Tr(descDe, descEn),
            Glow = Parse(glow) ?? Color.white, Dark = Parse(dark) ?? Color.black, Spark = Parse(spark) ?? Color.white,
        };

    internal static IEnumerable<Element> Elements => All;

    /// <summary>The element called <paramref name="id"/> (any case), or null.</summary>
    internal static Element Find(string id) =>
        string.IsNullOrWhiteSpace(id) ? null : All.FirstOrDefault(e => string.Equals(e.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>"#rrggbb" (or any colour the engine reads) as a colour, or null.</summary>
    internal static Color? Parse(string hex) =>
        !string.IsNullOrWhiteSpace(hex) && ColorUtility.TryParseHtmlString(hex.Trim(), out var c) ? c : null;

    /// <summary>Glow, dark core and spark colour of an element; a colour <paramref name="hex"/> replaces the
    /// glow and darkens into the core. Without either, a neutral white.</summary>
    internal static (Color Glow, Color Dark, Color Spark) Colors(string element, string hex)
    {
        var el = Find(element);
        var own = Parse(hex);
        if (own != null) return (own.Value, own.Value * 0.3f + new Color(0f, 0f, 0f, 0.7f), Color.Lerp(own.Value, Color.white, 0.6f));
        if (el != null) return (el.Glow, el.Dark, el.Spark);
        return (new Color(1f, 0.96f, 0.88f), new Color(0.35f, 0.33f, 0.3f), Color.white);
    }

    private static readonly Dictionary<Color, Material> SolidCache = new();

    /// <summary>An unlit material of one colour, shared per colour.</summary>
    internal static Material Solid(Color color)
    {
        if (SolidCache.TryGetValue(color, out var m) && m != null) return m;
        var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color");
        m = new Material(shader) { name = "ForgeSolid", color = color };
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
        SolidCache[color] = m;
        return m;
    }

    /// <summary>The flash where a shot or push starts: "flash", "smoke", "sparks" or "magic"; "none",
    /// "auto" or an empty kind shows nothing.</summary>
    internal static GameObject Muzzle(string kind, string element, string hex, Vector3 pos, Quaternion rot, Transform parent, int layer)
    {
        if (string.IsNullOrEmpty(kind) || kind == "none" || kind == "auto") return null;
        var (glow, dark, spark) = Colors(element, hex);
        switch (kind)
        {
            case "smoke": return Puff(pos, rot, parent, layer, new Color(0.55f, 0.55f, 0.55f, 0.8f), 0.35f, 0.6f, 0f);
            case "sparks": return Puff(pos, rot, parent, layer, spark, 0.12f, 0.15f, 1.5f);
            case "magic": return Puff(pos, rot, parent, layer, glow, 0.3f, 0.35f, 3f);
            default: return Puff(pos, rot, parent, layer, string.IsNullOrEmpty(hex) && Find(element) == null ? new Color(1f, 0.85f, 0.5f) : glow, 0.2f, 0.08f, 4f);
        }
    }

    /// <summary>The visible end of a shot: "dust", "sparks", "magic" or "blast", facing away along
    /// <paramref name="normal"/>, grown by <paramref name="scale"/>.</summary>
    internal static GameObject Impact(string kind, string element, string hex, Vector3 pos, Vector3 normal, Transform parent, int layer, float scale)
    {
        if (string.IsNullOrEmpty(kind) || kind == "none" || kind == "auto") return null;
        var rot = Quaternion.LookRotation(normal.sqrMagnitude > 0.0001f ? normal : Vector3.up);
        var (glow, dark, spark) = Colors(element, hex);
        scale = Mathf.Max(0.05f, scale);
        switch (kind)
        {
            case "sparks": return Puff(pos, rot, parent, layer, spark, 0.15f * scale, 0.2f, 1.5f);
            case "magic": return Puff(pos, rot, parent, layer, glow, 0.45f * scale, 0.45f, 3f);
            case "blast": return Puff(pos, rot, parent, layer, new Color(1f, 0.6f, 0.2f), 1.2f * scale, 0.35f, 6f);
            default: return Puff(pos, rot, parent, layer, new Color(0.6f, 0.53f, 0.45f, 0.8f), 0.4f * scale, 0.5f, 0f);
        }
    }

    /// <summary>A lasting flame at <paramref name="local"/> below <paramref name="parent"/>, shown and hidden with
    /// <see cref="ThrusterOn"/>; "smoke" gives grey smoke, "magic" an element glow, anything else fire.</summary>
    internal static GameObject Thruster(string fx, string hex, Transform parent, Vector3 local, int layer)
    {
        var (glow, _, _) = Colors(fx == "magic" ? "arcane" : "fire", hex);
        var color = fx == "smoke" ? new Color(0.6f, 0.6f, 0.6f, 0.7f) : glow;
        var go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        go.name = "ForgeThruster";
        UnityEngine.Object.Destroy(go.GetComponent<Collider>());
        go.layer = layer;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        go.transform.localScale = new Vector3(0.12f, 0.25f, 0.12f);
        go.GetComponent<Renderer>().sharedMaterial = Solid(color);
        if (fx != "smoke")
        {
            var light = go.AddComponent<Light>();
            light.color = color;
            light.range = 3f;
            light.intensity = 2f;
        }
        go.SetActive(false);
        return go;
    }

    internal static void ThrusterOn(GameObject fx, bool on)
    {
        if (fx != null && fx.activeSelf != on) fx.SetActive(on);
    }

    /// <summary>Lets the trails of a shot that ends stay where they are and fade, instead of vanishing with
    /// it; they go under <paramref name="into"/> (null: the scene).</summary>
    internal static void Detach(GameObject shot, Transform into)
    {
        if (shot == null) return;
        foreach (var trail in shot.GetComponentsInChildren<TrailRenderer>(true))
        {
            trail.transform.SetParent(into, true);
            trail.emitting = false;
            trail.gameObject.AddComponent<Fade>().Life = trail.time;
        }
    }

    /// <summary>A short-lived glowing ball that grows and fades: the building block of every effect.</summary>
    private static GameObject Puff(Vector3 pos, Quaternion rot, Transform parent, int layer, Color color, float size, float life, float light)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = "ForgeFx";
        UnityEngine.Object.Destroy(go.GetComponent<Collider>());
        go.layer = layer;
        go.transform.SetPositionAndRotation(pos, rot);
        if (parent != null) go.transform.SetParent(parent, true);
        go.transform.localScale = Vector3.one * size;
        go.GetComponent<Renderer>().sharedMaterial = Solid(color);
        if (light > 0f)
        {
            var l = go.AddComponent<Light>();
            l.color = color;
            l.range = 2f + light;
            l.intensity = light;
        }
        var fade = go.AddComponent<Fade>();
        fade.Life = life;
        fade.Grow = 1.6f;
        return go;
    }

    /// <summary>Grows, dims and then destroys its object.</summary>
    internal sealed class Fade : MonoBehaviour
    {
        internal float Life = 0.3f, Grow = 1f;
        private float _age;
        private Vector3 _start;
        private Light _light;
        private float _intensity;

        private void Start()
        {
            _start = transform.localScale;
            _light = GetComponent<Light>();
            if (_light != null) _intensity = _light.intensity;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float t = Life > 0f ? Mathf.Clamp01(_age / Life) : 1f;
            transform.localScale = _start * Mathf.Lerp(1f, Grow, t);
            if (_light != null) _light.intensity = _intensity * (1f - t);
            if (t >= 1f) Destroy(gameObject);
        }
    }
}
